// Stand-in for the certificate picker of a USB token: Mono's X509Certificate2UI.SelectFromCollection
// throws NotImplementedException. Compiled in where the OS is not Windows (the local type wins,
// warning CS0436); it returns the first certificate offered, or none.
namespace System.Security.Cryptography.X509Certificates
{
    public static class X509Certificate2UI
    {
        public static X509Certificate2Collection SelectFromCollection(
            X509Certificate2Collection certificates, string title, string message, X509SelectionFlag selectionFlag)
        {
            X509Certificate2Collection chon = new X509Certificate2Collection();
            if (certificates.Count > 0)
                chon.Add(certificates[0]);
            return chon;
        }
    }
}
