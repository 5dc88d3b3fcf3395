/*
 * Shared helpers for a WinForms program that works with a hospital SQL Server database and with
 * health insurance card lookups. The helpers read tables and single values, check text before it
 * is inserted, and look for a staff member's overlapping surgery in a per-machine temporary table.
 * Others turn code values into Vietnamese labels, strip Vietnamese diacritics and reformat compact
 * timestamps. Two XML catalogs are read: the disease list is cached in memory for the life of the
 * process, and the facility list is downloaded only when no local copy exists. Failures are
 * handled in one of three ways: shown in a message box with a default returned, returned as text,
 * or left to reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Xml.XPath;


namespace CongGDBHYT_V2
{
    // Lớp chứa kết quả traCuu
    class KetQuaCheckBHYT
    {

    }


    // Lớp chứa thông tin từng đơn vị
    public class DonViItem
    {
        /// <summary>
        /// Label the ComboBox shows for this item, through the ToString override below.
        /// </summary>
        public string TenDonVi { get; set; }
        public string FilePath { get; set; }

        // ✅ Ghi đè ToString() để ComboBox hiển thị đúng
        public override string ToString()
        {
            return TenDonVi;
        }
    }
    /// <summary>
    /// Apart from the disease-name cache, these helpers keep no state. Each database helper opens
    /// and disposes its own connection per call, so they can be called in any order.
    /// </summary>
    public static class HamDungChung
    {

        #region Hàm hiển thị thông báo
        /// <summary>
        /// The three optional parameters are filled in by the compiler at each call site, so
        /// callers pass only the message. The caption then names the calling line, member and file
        /// name, with the directory removed.
        /// </summary>
        public static void ShowE(
            string message,
            [System.Runtime.CompilerServices.CallerLineNumber] int lineNumber = 0,
            [System.Runtime.CompilerServices.CallerMemberName] string memberName = "",
            [System.Runtime.CompilerServices.CallerFilePath] string filePath = "")
        {
            // Lấy tên file (bỏ đường dẫn full path)
            string fileName = System.IO.Path.GetFileName(filePath);

            // Ghép chuỗi cho caption
            string caption = $"Lỗi tại dòng {lineNumber} - Hàm {memberName} - File {fileName}";

            // Hiển thị MessageBox luôn
            MessageBox.Show(message, caption, MessageBoxButtons.OK, MessageBoxIcon.Error);

        }

        #endregion

        /// <summary>
        /// Runs any query and returns all of its rows. On failure the error is shown and null is
        /// returned, so callers must check for null. A query that matches nothing gives an empty
        /// table, not null.
        /// </summary>
        public static DataTable ReadSQL(string sql, string connectionString)
        {
            try
            {
                DataTable dt = new DataTable();

                using (SqlConnection con = new SqlConnection(connectionString))
                using (SqlCommand cmd = new SqlCommand(sql, con))
                {
                    con.Open();
                    using (SqlDataAdapter da = new SqlDataAdapter(cmd))
                    {
                        da.Fill(dt);
                    }
                }

                return dt;
            }
            catch (Exception exx)
            {
                // Returning null, not an empty table, lets the caller tell a failed query from an
                // empty result.
                ShowE(exx.Message); return null;
            }
        }//Hàm doc du lieu tu SQL ra Datatable
        // -------------------- HÀM KIỂM TRA TEXT TRƯỚC INSERT --------------------
        public static bool KiemTraNoiDungText(string noiDung, string tenTruong, out string loi)
        {
            // Checks run in order, and the first failure sets loi and returns false. Blank text is
            // caught first, so Trim below never runs on null.
            loi = "";

            // Kiểm tra null / rỗng / toàn khoảng trắng
            if (string.IsNullOrWhiteSpace(noiDung))
            {
                loi = tenTruong + " bị trống";
                return false;
            }

            // Đếm số ký tự sau khi trim
            string val = noiDung.Trim();
            // Length is measured after trimming, but the message quotes the untrimmed input. For
            // example, "  abc   " trims to "abc", length 3, and fails.
            if (val.Length < 10)
            {
                loi = tenTruong + " = [" + noiDung + "]  thiếu chi tiết";
                return false;
            }

            // Kiểm tra byte UTF-8 không vượt 4000
            int byteCount = System.Text.Encoding.UTF8.GetByteCount(val);
            // The limit is on UTF-8 bytes, not characters. Vietnamese letters with marks take 2 or
            // 3 bytes each, so 1,500 such letters give 3,000 to 4,500 bytes and can fail while
            // being far under 4,000 characters.
            if (byteCount > 4000)
            {
                loi = tenTruong + " vượt " + byteCount + " byte UTF-8 (giới hạn 4000)";
                return false;
            }

            return true; // OK
        }
        //--------------------    
        public static string ChangeDatabase(string connectionString, string newDatabase)
        {
            // Parses the string, replaces only the database name and rebuilds it, so server,
            // credentials and other keys are kept. A malformed string throws here.
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(connectionString);
            builder.InitialCatalog = newDatabase;
            return builder.ConnectionString;
        }
        // Hàm kiểm tra chỉ định đang phẫu thuật
        public static string KiemTraChiDinhDangPhauThuat(string cpu, string connectionString, DateTime ngay, string manv, string makcb)
        {
            // Each machine has its own table, named from the cpu value, for example "TEMP_" plus
            // that value.
            string tempTable = "TEMP_" + cpu;
            // A table name cannot be a parameter, so it is put into the query text in brackets,
            // with any "]" doubled so it stays part of the name. The same bracketed name goes to
            // OBJECT_ID, which accepts it.
            string quotedTable = "[" + tempTable.Replace("]", "]]") + "]";

            // Câu lệnh trả về dòng liên quan nếu có phẫu thuật đang diễn ra
            string query = $@"
    IF OBJECT_ID(@tbl) IS NOT NULL
    BEGIN
        SELECT TOP 1 ngaybatdau, ngayketthuc, tenbhyt, makcb
        FROM {quotedTable}
        WHERE @ngay BETWEEN ngaybatdau AND ngayketthuc
              AND makcb <> @makcb
              AND manv = @manv
    END";

            // When the table does not exist, the IF skips the SELECT and the reader has no rows.
            // That gives the same empty result as "no overlapping surgery".
            try
            {
                using (SqlConnection conn = new SqlConnection(connectionString))
                using (SqlCommand cmd = new SqlCommand(query, conn))
                {
                    // Only the table check, the time and the two codes are parameters. The query
                    // finds a surgery by the same staff member for a different visit whose
                    // start-to-end span includes ngay, with both ends counting.
                    cmd.Parameters.Add("@tbl", SqlDbType.NVarChar, 300).Value = quotedTable;
                    cmd.Parameters.Add("@ngay", SqlDbType.DateTime).Value = ngay;
                    cmd.Parameters.Add("@manv", SqlDbType.VarChar, 50).Value = manv;
                    cmd.Parameters.Add("@makcb", SqlDbType.VarChar, 50).Value = makcb;

                    conn.Open();
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        // Only the first matching row is reported. Its times are formatted to the
                        // minute and its names are put into the busy message.
                        if (reader.Read())
                        {
                            DateTime ngayBatDau = reader["ngaybatdau"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(reader["ngaybatdau"]);
                            DateTime ngayKetThuc = reader["ngayketthuc"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(reader["ngayketthuc"]);
                            string tenBHYT = reader["tenbhyt"]?.ToString() ?? "";
                            string maKCB = reader["makcb"]?.ToString() ?? "";

                            return $"Đang thực hiện phẫu thuật [{tenBHYT}] từ {ngayBatDau:dd/MM/yyyy HH:mm} đến {ngayKetThuc:dd/MM/yyyy HH:mm} cho bệnh nhân {maKCB}";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ShowE("Lỗi kiểm tra PTTT từ TEMP CPU: " + ex.Message);
            }

            // An empty string means no conflict, but it is also returned after a shown error, so
            // callers cannot tell the two apart.
            return ""; // Không có phẫu thuật đang diễn ra
        }


        // Ham ma hoa md5
        public static string MaHoaMD5(string input)
        {
            // The text is UTF-8 encoded before hashing, so the result does not depend on the
            // system code page. The 16 hash bytes become 32 lowercase hex characters. A null input
            // throws.
            using (MD5 md5 = MD5.Create())
            {
                byte[] hashBytes = md5.ComputeHash(Encoding.UTF8.GetBytes(input));
                StringBuilder sb = new StringBuilder();
                foreach (byte b in hashBytes)
                    sb.Append(b.ToString("x2")); // "x2" = hex dạng lowercase
                return sb.ToString();
            }
        }

        // CAU_HINH: ten_cau_hinh, mo_ta, cau_hinh
        // Hàm lấy cấu hình
        public static string GetCauHinh(string connectionString, string tenCauHinh)
        {
            // Returns "" when no row has this name or its value is NULL. Connection and query
            // errors are not caught and reach the caller.
            string result = "";

            string sql = @"
        SELECT cau_hinh
        FROM CAUHINH
        WHERE ten_cau_hinh = @ten
    ";

            using (SqlConnection conn = new SqlConnection(connectionString))
            using (SqlCommand cmd = new SqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@ten", tenCauHinh);
                conn.Open();

                // ExecuteScalar returns the first column of the first row, so with duplicate names
                // any one of them may be returned.
                object obj = cmd.ExecuteScalar();
                if (obj != null && obj != DBNull.Value)
                    result = obj.ToString();
            }

            return result;
        }

        // Hàm hiển thị họ tên và số CCCD của tài khoản tra cứu.
        public static void LoadThongTinTaiKhoan(
        string connString,
        string maKhoa,
        TextBox txtHoTen,
        TextBox txtCCCD)
        {
            using (SqlConnection conn = new SqlConnection(connString))
            {
                // Both queries share this one connection. The first reader is disposed before the
                // second command runs, because a connection cannot have two open readers unless
                // multiple active result sets are enabled.
                conn.Open();

                // ORDER BY NEWID() picks a random matching account on every call, so repeated
                // calls can show different accounts.
                string sql1 = @"
SELECT TOP 1 HO_TEN, SO_CCCD
FROM DM_TAI_KHOAN_BH
WHERE MA_KHOA = @ma_khoa
ORDER BY NEWID();";

                // 1. MA_KHOA cụ thể
                using (SqlCommand cmd1 = new SqlCommand(sql1, conn))
                {
                    // A null maKhoa becomes "", which matches only rows whose MA_KHOA is empty.
                    // Otherwise it falls through to the 'all' accounts.
                    cmd1.Parameters.Add("@ma_khoa", SqlDbType.NVarChar).Value = maKhoa ?? "";

                    using (SqlDataReader reader = cmd1.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            txtHoTen.Text = reader["HO_TEN"]?.ToString() ?? "";
                            txtCCCD.Text = reader["SO_CCCD"]?.ToString() ?? "";
                            // Returning here skips the fallback. The text boxes are changed only
                            // when a row was found.
                            return;
                        }
                    }
                }

                // 2. fallback MA_KHOA = 'all' (random trong 'all')
                string sql2 = @"
SELECT TOP 1 HO_TEN, SO_CCCD
FROM DM_TAI_KHOAN_BH
WHERE MA_KHOA = 'all'
ORDER BY NEWID();";

                // Reached only when the given department has no account. A random account with
                // MA_KHOA = 'all' is used instead.
                using (SqlCommand cmd2 = new SqlCommand(sql2, conn))
                using (SqlDataReader reader2 = cmd2.ExecuteReader())
                {
                    if (reader2.Read())
                    {
                        txtHoTen.Text = reader2["HO_TEN"]?.ToString() ?? "";
                        txtCCCD.Text = reader2["SO_CCCD"]?.ToString() ?? "";
                    }
                    else
                    {
                        // Neither query found an account, so earlier values are cleared rather
                        // than left showing.
                        txtHoTen.Text = "";
                        txtCCCD.Text = "";
                    }
                }
            }
        }

        /// <summary>
        /// Looks up the mahis value for one department code. It returns "" when there is no row or
        /// the value is NULL, and database errors reach the caller.
        /// </summary>
        public static string GetMaHIS(string connString, string maKK)
        {
            string result = "";
            string sql = @"
        SELECT mahis
        FROM dmkk
        WHERE makk = @makk
    ";
            using (SqlConnection conn = new SqlConnection(connString))
            using (SqlCommand cmd = new SqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@makk", maKK);
                conn.Open();

                object obj = cmd.ExecuteScalar();
                if (obj != null && obj != DBNull.Value)
                    result = obj.ToString();
            }

            return result;
        }


        // Hàm lấy khoa đang điều trị gần nhất của lượt khám
        public static void LayKhoaDangDieuTri(string connString, string maKCB, out string makk, out string tenkk)
        {
            // The out values stay "" when the visit has no treatment rows or none joins to a
            // department.
            makk = "";
            tenkk = "";

            // The row with the highest madieutri is taken as the most recent treatment, so the
            // department of that row is reported.
            string sql = @"
        SELECT TOP 1 
            b2.makk,
            b2.tenkk
        FROM dieutri b1
        JOIN dmkk b2 ON b1.makk = b2.makk
        WHERE b1.makcb = @makcb
        ORDER BY b1.madieutri DESC
    ";

            using (SqlConnection conn = new SqlConnection(connString))
            using (SqlCommand cmd = new SqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@makcb", maKCB);

                conn.Open();
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        // A NULL column gives "" here, because DBNull converts to an empty string.
                        makk = reader["makk"].ToString();
                        tenkk = reader["tenkk"].ToString();
                    }
                }
            }
        }

        /// <summary>
        /// Matches the exact code with no trimming, so " 1" and null fall to the default label,
        /// which repeats the code.
        /// </summary>
        public static string GetTenLoaiRaVien(string ma)
        {
            switch (ma)
            {
                case "1":
                    return "Ra viện";

                case "2":
                    return "Chuyển tuyến theo yêu cầu chuyên môn";

                case "3":
                    return "Trốn viện";

                case "4":
                    return "Xin ra viện";

                case "5":
                    return "Chuyển tuyến theo yêu cầu người bệnh";

                default:
                    return $"Không xác định ({ma})";
            }
        }

        /// <summary>
        /// Treatment result labels, matched on the exact code string. Unknown codes, including
        /// null, get a label that repeats the code.
        /// </summary>
        public static string GetKetQuaDieuTri(string ma)
        {
            switch (ma)
            {
                case "1":
                    return "Khỏi";

                case "2":
                    return "Đỡ";

                case "3":
                    return "Không thay đổi";

                case "4":
                    return "Nặng hơn";

                case "5":
                    return "Tử vong";

                case "6":
                    return "Tiên lượng nặng xin về";

                case "7":
                    return "Chưa xác định";

                default:
                    return $"Không xác định ({ma})";
            }
        }

        /// <summary>
        /// Unlike the two mappers above, this one returns "" for blank input and trims before
        /// matching, so " 3 " gives "Trái tuyến".
        /// </summary>
        public static string GetLyDoVaoVien(string ma)
        {
            if (string.IsNullOrWhiteSpace(ma))
                return "";

            switch (ma.Trim())
            {
                case "1":
                    return "Đúng tuyến";

                case "2":
                    return "Cấp cứu";

                case "3":
                    return "Trái tuyến";

                case "4":
                    return "Thông tuyến";

                default:
                    return "Không xác định (" + ma + ")";
            }
        }


        /// <summary>
        /// Row 0 lists the plain letters, and each later row i lists the marked forms of row 0's
        /// letter at index i - 1. For example, row 11 holds "đ" and maps to index 10, 'd'. Rows 1
        /// to 14 line up with the 14 letters of row 0, so rows must not be added or reordered
        /// without changing row 0.
        /// </summary>
        public static readonly string[] VietNamChar = new string[]
         {
        "aAeEoOuUiIdDyY",
        "áàạảãâấầậẩẫăắằặẳẵ",
        "ÁÀẠẢÃÂẤẦẬẨẪĂẮẰẶẲẴ",
        "éèẹẻẽêếềệểễ",
        "ÉÈẸẺẼÊẾỀỆỂỄ",
        "óòọỏõôốồộổỗơớờợởỡ",
        "ÓÒỌỎÕÔỐỒỘỔỖƠỚỜỢỞỠ",
        "úùụủũưứừựửữ",
        "ÚÙỤỦŨƯỨỪỰỬỮ",
        "íìịỉĩ",
        "ÍÌỊỈĨ",
        "đ",
        "Đ",
        "ýỳỵỷỹ",
        "ÝỲỴỶỸ"
         };
        /// <summary>
        /// Filled on the first call that reads the file and kept for the life of the process, so
        /// changes to the XML file are seen only after a restart.
        /// </summary>
        static Dictionary<string, string> _maBenhPL2Cache = null;

        /// <summary>
        /// Returns the name for a disease code, "Không tồn tại" when the code is unknown, or an
        /// error text when loading fails. Errors are returned, not shown or thrown.
        /// </summary>
        public static string GetMaBenhPL2(string Ma_benh_tim)
        {
            try
            {
                // Lấy từ cache nếu đã load rồi
                if (_maBenhPL2Cache == null)
                {
                    // Keys are compared ignoring case, so "a01" finds an entry stored as "A01".
                    Dictionary<string, string> cache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    XmlDocument doc = new XmlDocument();
                    // A relative path, so the file is looked up in the current working directory.
                    doc.Load("MaBenhPL2.xml");
                    foreach (XmlNode node in doc.ChildNodes)
                    {
                        // Only top-level elements with this name are read. Each child is one
                        // record, and its MA and TenBenh elements give the code and name.
                        if (node.Name == "Danh_Muc_Ma_Benh_PL2")
                        {
                            foreach (XmlNode child in node.ChildNodes)
                            {
                                string ma = "";
                                string ten = "";
                                foreach (XmlNode item in child.ChildNodes)
                                {
                                    if (item.Name == "MA") ma = item.InnerText.Trim();
                                    else if (item.Name == "TenBenh") ten = item.InnerText.Trim();
                                }
                                // Records without a code are skipped. If a code repeats, the later
                                // record overwrites the earlier one.
                                if (!string.IsNullOrEmpty(ma))
                                    cache[ma] = ten;
                            }
                        }
                    }
                    // Kept only once the file has been read, so a failed load is tried again.
                    _maBenhPL2Cache = cache;
                }

                string result;
                // A null code makes TryGetValue throw, so it ends in the catch and comes back as
                // an error text, not "Không tồn tại".
                if (_maBenhPL2Cache.TryGetValue(Ma_benh_tim, out result))
                    return result;

                return "Không tồn tại";
            }
            catch (Exception ex)
            {
                return "Lỗi đọc XML: " + ex.Message;
            }
        }



        /// <summary>
        /// Replaces each marked letter with its plain letter, one character at a time, using the
        /// VietNamChar table. For example, "Đỗ" becomes "Do": 'ỗ' is in row 5 and maps to 'o', and
        /// 'Đ' is in row 12 and maps to 'D'. Only the precomposed characters in the table change,
        /// and a null input throws.
        /// </summary>
        public static string Bo_dau(string str)
        {
            for (int i = 1; i < VietNamChar.Length; i++)
            {
                // Each pass replaces every occurrence of one marked character. Characters not in
                // the table pass through unchanged.
                for (int j = 0; j < VietNamChar[i].Length; j++)
                    str = str.Replace(VietNamChar[i][j], VietNamChar[0][i - 1]);
            }

            return str;
        }


        public static string DinhDangNgayGio(string yyyymmddhhmm)
        {
            // yyyymmddhhmm = "202510021315"; seconds after the minutes ("20251002131500") are left out
            if (string.IsNullOrEmpty(yyyymmddhhmm) || yyyymmddhhmm.Length < 12)
                return "";

            // Input shorter than 12 characters gives "" above. Longer input is cut to 12, so
            // YYYYMMDDhhmmss becomes DD/MM/YYYY hh:mm. Non-digits or an impossible date make
            // ParseExact throw, and this method does not catch it. The '/' in the output pattern
            // is the current culture's date separator.
            return DateTime.ParseExact(yyyymmddhhmm.Substring(0, 12), "yyyyMMddHHmm", null).ToString("dd/MM/yyyy HH:mm");

        }

        /// <summary>
        /// Maps lookup status codes to messages. Blank input gives "", codes are trimmed first, and
        /// an unlisted code gives a message that repeats it.
        /// </summary>
        public static string GetLoiTraCuu(string ma)
        {
            if (string.IsNullOrWhiteSpace(ma))
                return "";

            switch (ma.Trim())
            {
                case "000":
                    return "Tra cứu hợp lệ";

                case "001":
                    return "Thẻ BHYT do BHXH Quân đội quản lý, đề nghị kiểm tra thẻ BHYT và giấy tờ tùy thân";

                case "002":
                    return "Thẻ BHYT do BHXH Công an nhân dân quản lý, đề nghị kiểm tra thẻ BHYT và giấy tờ tùy thân";

                case "051":
                    return "Mã thẻ BHYT không đúng";

                case "052":
                    return "Mã tỉnh cấp thẻ BHYT (ký tự thứ 4,5) không đúng";

                case "053":
                    return "Mã quyền lợi BHYT (ký tự thứ 3) không đúng";

                case "054":
                    return "Số CCCD của cán bộ tra cứu không tồn tại trong danh sách người dùng CSKCB đăng ký";

                case "055":
                    return "Họ tên cán bộ tra cứu không khớp với số CCCD";

                case "101":
                    return "Lỗi server hệ thống BHXH";

                case "205":
                    return "Sai định dạng tham số gửi lên";

                case "401":
                    return "Lỗi xác thực tài khoản đăng nhập";


                default:
                    return $"Lỗi không xác định ({ma})";
            }

        }

        /// <summary>
        /// Returns the facility name for an exact, case-sensitive code match. The string "False"
        /// means not found, no name, or an error.
        /// </summary>
        public static string Lay_CSKCB1(string Ma_cskcb)
        {
            // "False" is a text value that callers compare against, not a boolean.
            string tenCskcb = "False";
            string localPath = "DM_CSKCB.xml";
            string url = "https://update-server.example/UPDATE/DM_CSKCB.xml";

            try
            {
                // The file is downloaded only when it is absent, so an existing local copy is
                // never refreshed by this method.
                if (!File.Exists(localPath))
                {
                    using (WebClient client = new WebClient())
                        client.DownloadFile(url, localPath);
                }

                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(localPath);  // load trực tiếp từ file local

                XmlNodeList nodes = xmlDoc.SelectNodes("//CHI_TIET");
                foreach (XmlNode node in nodes)
                {
                    string ma = node["MA_CSKCB"]?.InnerText;
                    // Records are searched in document order, and the first record with an equal
                    // code wins. Records without a MA_CSKCB element give null and never match.
                    if (ma == Ma_cskcb)
                    {
                        tenCskcb = node["TEN_CSKCB"]?.InnerText ?? "False";
                        break;
                    }
                }
            }
            catch (Exception exx)
            {
                // After a download or parse error, the message is shown and "False" is still
                // returned.
                ShowE("Lỗi E48162245: " + exx.Message);
            }


            return tenCskcb;
        }


        /// <summary>
        /// Blank codes return "" without a query. A missing row or a NULL name also gives "", and
        /// errors are shown in a message box with "" returned.
        /// </summary>
        public static string GetTenBenh(string connectstringHIS, string mabenh)
        {
            if (string.IsNullOrWhiteSpace(mabenh))
                return "";

            string tenbenh = "";
            string sql = "SELECT tenbenh FROM dmbenh WHERE mabenh = @mabenh";

            try
            {
                using (SqlConnection con = new SqlConnection(connectstringHIS))
                using (SqlCommand cmd = new SqlCommand(sql, con))
                {
                    // The code is trimmed before lookup, so stored codes must have no spaces
                    // around them to match.
                    cmd.Parameters.Add("@mabenh", SqlDbType.VarChar).Value = mabenh.Trim();
                    con.Open();
                    object result = cmd.ExecuteScalar();
                    // ExecuteScalar returns null when no row matches. A NULL column comes back as
                    // DBNull, which converts to "".
                    if (result != null)
                        tenbenh = result.ToString();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Lỗi lấy tên bệnh: " + ex.Message);
            }

            return tenbenh;
        }


        /// <summary>
        /// Same steps as GetTenBenh, but against the staff table: a trimmed code, "" for blank, a
        /// missing row or NULL, and a shown message on error.
        /// </summary>
        public static string GetTenNhanVien(string connectstringHIS, string manv)
        {
            if (string.IsNullOrWhiteSpace(manv))
                return "";

            string tennv = "";
            string sql = "SELECT tennv FROM dmnhanvien WHERE manv = @manv";

            try
            {
                using (SqlConnection con = new SqlConnection(connectstringHIS))
                using (SqlCommand cmd = new SqlCommand(sql, con))
                {
                    cmd.Parameters.Add("@manv", SqlDbType.VarChar).Value = manv.Trim();
                    con.Open();
                    object result = cmd.ExecuteScalar();
                    if (result != null)
                        tennv = result.ToString();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Lỗi lấy tên cán bộ: " + ex.Message);
            }

            return tennv;
        }
        /// <summary>
        /// Card check result labels. The code set overlaps GetLoiTraCuu but has more status codes
        /// and different wording. There is no trimming, and null gives "Không rõ mã: " followed by
        /// nothing.
        /// </summary>
        public static string GiaiThichMaThe(string ma)
        {
            switch (ma)
            {
                case "000": return "Thẻ còn giá trị sử dụng";
                case "001": return "Thẻ do BHXH Bộ Quốc Phòng quản lý, đề nghị kiểm tra thẻ và thông tin giấy tờ tùy thân";
                case "002": return "Thẻ do BHXH Bộ Công An quản lý, đề nghị kiểm tra thẻ và thông tin giấy tờ tùy thân";
                case "003": return "Thẻ cũ hết giá trị sử dụng nhưng đã được cấp thẻ mới";
                case "004": return "Thẻ cũ còn giá trị sử dụng nhưng đã được cấp thẻ mới";
                case "010": return "Thẻ hết giá trị sử dụng";
                case "050": return "Không thấy thông tin thẻ bhyt";
                case "051": return "Mã thẻ không đúng";
                case "052": return "Mã tỉnh cấp thẻ(kí tự thứ 4,5 của mã thẻ) không đúng";
                case "053": return "Mã quyền lợi thẻ(kí tự thứ 3 của mã thẻ) không đúng";
                case "060": return "Thẻ sai họ tên";
                case "061": return "Thẻ sai họ tên(đúng kí tự đầu)";
                case "070": return "Thẻ sai ngày sinh";
                case "100": return "Lỗi khi lấy dữ liệu sổ thẻ";
                case "101": return "Lỗi server";
                case "110": return "Thẻ đã thu hồi";
                case "120": return "Thẻ đã báo giảm";
                case "121": return "Thẻ đã báo giảm. Giảm chuyển ngoại tỉnh";
                case "122": return "Thẻ đã báo giảm. Giảm chuyển nội tỉnh";
                case "123": return "Thẻ đã báo giảm. Thu hồi do tăng lại cùng đơn vị";
                case "124": return "Thẻ đã báo giảm. Ngừng tham gia";
                case "130": return "Trẻ em không xuất trình thẻ";
                case "205": return "Lỗi sai định dạng tham số truyền vào";
                case "401": return "Lỗi xác thực tài khoản";
                default: return "Không rõ mã: " + ma;
            }
        }


        /// <summary>
        /// Reads one column, chosen by the caller, for a service code. Blank codes return "", a
        /// missing row gives "", and errors are shown with "" returned.
        /// </summary>
        public static string GET_DM_DICH_VU_SU_DUNG(string connectstringHIS, string madv, string cot)
        {
            if (string.IsNullOrWhiteSpace(madv))
                return "";

            string thanhPhan = "";
            // cot is written into the query text as given, so it must name a column of
            // DM_DICH_VU_SU_DUNG, or the query fails and the error is shown. madv is passed as a
            // parameter, untrimmed.
            string sql = "SELECT " + cot + " FROM DM_DICH_VU_SU_DUNG WHERE MA_DV = @madv";

            try
            {
                using (SqlConnection con = new SqlConnection(connectstringHIS))
                using (SqlCommand cmd = new SqlCommand(sql, con))
                {
                    cmd.Parameters.Add("@madv", SqlDbType.VarChar).Value = madv;
                    con.Open();
                    object result = cmd.ExecuteScalar();
                    if (result != null)
                        thanhPhan = result.ToString();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Lỗi lấy DM_DICH_VU_SU_DUNG: " + ex.Message);
            }

            return thanhPhan;
        }

    }
}
