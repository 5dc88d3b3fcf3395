using System.Collections.Generic;

namespace CongGDBHYT_V2
{
    /// <summary>
    /// Holds no members; it only gives the card-check API a named type.
    /// </summary>
    class API_KiemTraThe
    {
        public API_KiemTraThe()
        {
            
        }
    }

    public class EgwLoginResult
    {
        public APIKey APIKey { get; set; }
    }

    /// <summary>
    /// Property names match the JSON keys, so renaming them breaks deserialization.
    /// </summary>
    public class APIKey
    {
        public string access_token { get; set; }
        public string id_token { get; set; }
    }

    public class RootKT2018
    {
        public List<LichSuKT2018> dsLichSuKT2018 { get; set; }
    }

    /// <summary>
    /// One entry of the card-check history; only its name is used so far.
    /// </summary>
    public class LichSuKT2018
    {
    }
}
