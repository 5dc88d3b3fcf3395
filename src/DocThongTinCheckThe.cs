/*
 * Loads a page of the insurance portal into an embedded WebView2 and reads a health insurance
 * card's and patient's fields from its form inputs. Relative paths are prefixed with the portal
 * host before navigation. After navigating, the code polls the page until it reports ready. It
 * then runs a script up to three times, parsing the JSON it returns into a KetQuaDocLink. Failures
 * are reported through the result's Loi text rather than thrown.
 */
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;

namespace CongGDBHYT_V2
{
    public class DocThongTinCheckThe
    {
        /// <summary>
        /// Shared by both methods; it may be null, which LayThongTinAsync checks before navigating.
        /// </summary>
        readonly WebView2 _webView;

        public DocThongTinCheckThe(WebView2 webView)
        {
            _webView = webView;
        }

        /// <summary>
        /// Returns a result instead of throwing: ThanhCong is true only when a card number was
        /// read, otherwise Loi explains why.
        /// </summary>
        public async Task<KetQuaDocLink> LayThongTinAsync(
            string url)
        {
            KetQuaDocLink kq =
                new KetQuaDocLink();

            try
            {
                if (_webView == null)
                {
                    kq.Loi =
                        "WebView chưa khởi tạo";

                    return kq;
                }

                // The "http" prefix test also matches "https", so only paths without a scheme are
                // prefixed. A null url throws here and ends up as exception text in Loi.
                if (!url.StartsWith("http"))
                {
                    url =
                        "https://gdbhyt.baohiemxahoi.gov.vn"
                        + url;
                }

                // Navigate returns before the page loads, so the readiness poll that follows is
                // required before reading fields.
                _webView.CoreWebView2
                    .Navigate(url);

                await ChoTrangLoadXong();

                // getValue reads the input whose id is the field name plus "_I", giving '' when it
                // is absent. getNamSinh strips slashes and keeps the last four characters, e.g.
                // "05/03/1980" becomes "05031980" and then "1980".
                string js = @"
(function () {

    function getValue(id)
    {
        let el =
            document.querySelector('#' + id + '_I');

        if(!el)
            return '';

        return el.value.trim();
    }

    function getNamSinh(v)
    {
        if(!v)
            return '';

        v = v.replace(/\//g,'');

        if(v.length >= 4)
            return v.substring(v.length - 4);

        return v;
    }

    let data = {};

    data.ngaySinh =
        getValue('NGAY_SINH');

    data.maThe =
        getValue('MA_THE');

    data.hoTen =
        getValue('HO_TEN');

    data.namSinh =
        getNamSinh(
            getValue('NGAY_SINH')
        );

    data.gioiTinh =
        getValue('GIOI_TINH');

    data.ngayVao =
        getValue('NGAY_VAO');

    data.ngayRa =
        getValue('NGAY_RA');

    data.MaLienKet =
        getValue('MA_LK');

    data.tuNgayThe =
        getValue('GT_THE_TU');

    data.denNgayThe =
        getValue('GT_THE_DEN');

    data.noiDangKyKCB =
        getValue('MA_DKBD');

    return JSON.stringify(data);

})();
";

                // Each of the three attempts first waits 1.5 s, giving fields that fill in after
                // load time to appear. The worst case is about 4.5 s plus script time.
                for (int lan = 1;
                     lan <= 3;
                     lan++)
                {
                    await Task.Delay(1500);

                    string json =
                        await _webView
                            .ExecuteScriptAsync(js);

                    // ExecuteScriptAsync returns the script's string JSON-encoded, so the
                    // surrounding quotes are trimmed and the escapes undone to get the inner JSON
                    // text.
                    json =
                        json.Trim('"');

                    json =
                        System.Text.RegularExpressions.Regex
                            .Unescape(json);

                    dynamic obj =
                        JsonConvert
                        .DeserializeObject(json);

                    kq.MaThe =
                        Convert.ToString(
                            obj.maThe);

                    kq.HoTen =
                        Convert.ToString(
                            obj.hoTen);

                    kq.NgaySinh =
                        Convert.ToString(
                            obj.ngaySinh);

                    kq.NamSinh =
                        Convert.ToString(
                            obj.namSinh);

                    kq.GioiTinh =
                        Convert.ToString(
                            obj.gioiTinh);

                    kq.NgayVao =
                        Convert.ToString(
                            obj.ngayVao);

                    kq.NgayRa =
                        Convert.ToString(
                            obj.ngayRa);

                    kq.MaLienKet =
                        Convert.ToString(
                            obj.MaLienKet);

                    kq.TuNgayThe =
                        Convert.ToString(
                            obj.tuNgayThe);

                    kq.DenNgayThe =
                        Convert.ToString(
                            obj.denNgayThe);

                    kq.NoiDangKyKCB =
                        Convert.ToString(
                            obj.noiDangKyKCB);

                    // Success depends only on the card number. Other fields may still be empty,
                    // and each attempt overwrites the previous attempt's values.
                    if (!string.IsNullOrEmpty(
                            kq.MaThe))
                    {
                        kq.ThanhCong = true;
                        return kq;
                    }
                }

                // Reached after three attempts without a card number; the fields keep whatever the
                // last attempt read.
                kq.Loi =
                    "Không đọc được thông tin thẻ";
            }
            catch (Exception ex)
            {
                // Any failure in navigation, script execution or parsing stops the attempts and
                // stores the full exception text.
                kq.Loi = ex.ToString();
            }

            return kq;
        }

        /// <summary>
        /// Polls document.readyState every 200 ms, up to 50 times (about 10 s). On timeout it
        /// returns silently, so reading proceeds anyway.
        /// </summary>
        internal async Task ChoTrangLoadXong()
        {
            int dem = 0;

            while (dem < 50)
            {
                try
                {
                    string state =
                        await _webView
                            .ExecuteScriptAsync(
                                "document.readyState"
                            );

                    // The result is JSON-quoted, so Contains is used rather than equality.
                    if (state.Contains("complete"))
                    {
                        break;
                    }
                }
                catch { }

                await Task.Delay(200);

                dem++;
            }
        }
    }

    /// <summary>
    /// The card and patient fields read from a portal page; Loi holds why they were not read.
    /// </summary>
    public class KetQuaDocLink
    {
        /// <summary>
        /// Set only in LayThongTinAsync when MaThe is non-empty.
        /// </summary>
        public bool ThanhCong { get; set; }
        public string Loi { get; set; }
        public string MaThe { get; set; }
        public string HoTen { get; set; }
        public string NgaySinh { get; set; }
        public string NamSinh { get; set; }
        public string GioiTinh { get; set; }
        public string NgayVao { get; set; }
        public string NgayRa { get; set; }
        public string MaLienKet { get; set; }
        public string TuNgayThe { get; set; }
        public string DenNgayThe { get; set; }
        public string NoiDangKyKCB { get; set; }
    }
}
