/*
 * Builds the MS01 claim list and turns it into a signed XML document. Rows already in
 * dataGridView_XML_Da_De_Nghi are mapped by column index into dataGridView_MS01, and the money
 * totals for each row are fetched through LayTienTheoLink. The grid is then flattened into a
 * DataTable and rendered as an HSTH01BH document whose CHUKYDONVI element gets an enveloped
 * XML-DSig signature from a certificate the user picks. Each stage ends with a Yes/No prompt that
 * calls PerformClick on the next button: read, then XML, then sign, then send. dataGridView_MS01,
 * richTextBox_XML_MS01 and the txt_NamQT/txt_ThangQT boxes are the state these stages share. Excel
 * export, clearing and launching the updater are separate buttons.
 */
using ExcelDataReader;
using ExcelDataReader.Exceptions;
using Microsoft.VisualBasic;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using System;
using System.Data;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.Remoting.Messaging;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace CongGDBHYT_V2
{
    public partial class Main : Form
    {

        /// <summary>
        /// Reads every source row into the MS01 grid one at a time. Each row awaits LayTienTheoLink
        /// before the next row starts, so total time grows with the number of rows. Rule checks on
        /// the treatment-day count are appended to richTextBox_Base64, which this method never
        /// clears, so messages pile up across runs until btn_xoa_ms01 is clicked.
        /// </summary>
        private async void btn_doc_chi_tiet_Click(object sender, EventArgs e)
        {
            // InputBox returns an empty string on Cancel. Cancel, or any text other than the exact
            // word typed in, skips the whole method silently.
            string confirm = Interaction.InputBox("bạn có chắc chắn muốn đọc link từng dòng không???\n\nNhập toidongy để đọc hồ sơ vì việc này sẽ thực hiện hơi lâu", "Xác nhận", "");

            if (confirm == "toidongy")
            {
                try
                {
                    // Clearing first means a second run replaces the rows instead of appending
                    // duplicates.
                    dataGridView_MS01.Rows.Clear();

                    // Chuẩn bị ProgressBar
                    int tong = dataGridView_XML_Da_De_Nghi.Rows.Cast<DataGridViewRow>().Count(r => !r.IsNewRow);
                    progressBar2.Maximum = tong;
                    progressBar2.Value = 0;
                    progressBar2.Step = 1;

                    richTextBox_KetQua.Text = "Đang đọc chi tiết...";
                    // The group box stays shown while reading and is hidden again both on success
                    // and in the catch block.
                    groupBox_XOA_ID.Visible = true;
                    // stt is post-incremented when written to STT, so inside the loop stt - 1 is
                    // the current row's STT; the warning messages below rely on that.
                    int stt = 1;
                    foreach (DataGridViewRow row in dataGridView_XML_Da_De_Nghi.Rows)
                    {
                        if (row.IsNewRow) continue;

                        int index = dataGridView_MS01.Rows.Add();

                        dataGridView_MS01.Rows[index].Cells["STT_MS01"].Value = stt++;
                        // Source column indexes used by this loop: 2 card number, 4 name, 5 birth
                        // date, 6 gender, 7 admission, 8 discharge, 9 inpatient admission, 10
                        // treatment days, 11 diagnosis codes, 21 care-type text, 24 link.
                        dataGridView_MS01.Rows[index].Cells["HO_TEN_MS01"].Value = row.Cells[4].Value?.ToString();

                        string ngaySinh = row.Cells[5].Value?.ToString();
                        // TryParse uses the current culture. A value that does not parse leaves
                        // the target cell empty rather than failing. For example, 15 March 1980
                        // 08:30 becomes "198003150830".
                        if (DateTime.TryParse(ngaySinh, out DateTime ns))
                            dataGridView_MS01.Rows[index].Cells["NGAY_SINH_MS01"].Value = ns.ToString("yyyyMMddHHmm");

                        // Any text containing "nam" maps to "1". Everything else, including an
                        // empty or missing cell, maps to "2".
                        string gt = row.Cells[6].Value?.ToString().Trim().ToLower() ?? "";
                        dataGridView_MS01.Rows[index].Cells["GIOI_TINH_MS01"].Value = gt.Contains("nam") ? "1" : "2";
                        dataGridView_MS01.Rows[index].Cells["MA_THE_BHYT_MS01"].Value = row.Cells[2].Value?.ToString();

                        // Only the first code of a semicolon list is kept, dot included: "J18.9;
                        // I10" becomes "J18.9".
                        string icd = row.Cells[11].Value?.ToString();
                        if (!string.IsNullOrEmpty(icd))
                        {
                            var parts = icd.Split(';');
                            icd = parts[0].Trim(); // chỉ lấy mã đầu tiên
                        }
                        dataGridView_MS01.Rows[index].Cells["MA_BENH_CHINH_MS01"].Value = icd;

                        string ngayVao = row.Cells[7].Value?.ToString();
                        if (DateTime.TryParse(ngayVao, out DateTime nv))
                            dataGridView_MS01.Rows[index].Cells["NGAY_VAO_MS01"].Value = nv.ToString("yyyyMMddHHmm");

                        string ngayVaoNoi = row.Cells[9].Value?.ToString();
                        if (DateTime.TryParse(ngayVaoNoi, out DateTime nvn))
                            dataGridView_MS01.Rows[index].Cells["NGAY_VAO_NOI_TRU_MS01"].Value = nvn.ToString("yyyyMMddHHmm");

                        string ngayRa = row.Cells[8].Value?.ToString();
                        if (DateTime.TryParse(ngayRa, out DateTime nr))
                        {
                            dataGridView_MS01.Rows[index].Cells["NGAY_RA_MS01"].Value = nr.ToString("yyyyMMddHHmm");
                            // The settlement year and month come from the discharge date only. If
                            // it does not parse, both stay empty, and btn_to_xml later copies them
                            // from the first row.
                            dataGridView_MS01.Rows[index].Cells["NAM_QT_MS01"].Value = nr.Year;
                            dataGridView_MS01.Rows[index].Cells["THANG_QT_MS01"].Value = nr.Month;
                        }

                        // The day count stays a string and is compared as text with "0". A missing
                        // value is never equal to "0", so it triggers the warning for type 01 but
                        // none for the others, and "00" is not treated as zero.
                        string SoNgayDieuTri = row.Cells[10].Value?.ToString();
                        dataGridView_MS01.Rows[index].Cells["SO_NGAY_DTRI_MS01"].Value = SoNgayDieuTri;

                        // The first two care types need an exact match after trimming and
                        // lowercasing. The rest are substring tests taken in order, and the first
                        // match wins. Text that matches nothing keeps "00", and type 07 has no
                        // day-count check.
                        string loaiKCB = row.Cells[21].Value?.ToString().Trim().ToLower() ?? "";
                        string maLoai = "00";
                        if (loaiKCB == "khám bệnh")
                        {
                            maLoai = "01"; // Khám Bệnh
                            if (SoNgayDieuTri != "0")
                            {
                                // The row's STT is joined straight onto the message with no
                                // separator, so row 3 reads "3Số ngày...".
                                richTextBox_Base64.Text += (stt - 1) + "Số ngày điếu trị mã KCB 01 phải = 0" + Environment.NewLine;
                            }
                        }
                        else if (loaiKCB == "điều trị ngoại trú")
                        {
                            maLoai = "02"; // Điều Trị Ngoại Trú
                            if (SoNgayDieuTri == "0")
                            {
                                richTextBox_Base64.Text += (stt - 1) + "Số ngày điếu trị mã KCB 02 phải > 0" + Environment.NewLine;
                            }
                        }
                        else if (loaiKCB == "điều trị nội trú")
                        {
                            maLoai = "03"; // Điều Trị Nội Trú 
                            if (SoNgayDieuTri == "0")
                            {
                                richTextBox_Base64.Text += (stt - 1) + "Số ngày điếu trị mã KCB 03 phải > 0" + Environment.NewLine;
                            }
                        }
                        else if (loaiKCB.Contains("nội trú ban ngày"))
                        {
                            maLoai = "04"; // Nội trú ban ngày
                            if (SoNgayDieuTri == "0")
                            {
                                richTextBox_Base64.Text += (stt - 1) + "Số ngày điếu trị mã KCB 04 phải > 0" + Environment.NewLine;
                            }
                        }
                        else if (loaiKCB.Contains("các bệnh mạn tính dài ngày có khám bệnh và lĩnh thuốc"))
                        {
                            maLoai = "05"; // Điều Trị Ngoại Trú Mạn Tính
                            if (SoNgayDieuTri == "0")
                            {
                                richTextBox_Base64.Text += (stt - 1) + "Số ngày điếu trị mã KCB 05 phải > 0" + Environment.NewLine;
                            }
                        }
                        else if (loaiKCB.Contains("điều trị lưu tại") && loaiKCB.Contains("phòng khám đa khoa khu vực"))
                        {
                            maLoai = "06"; // Lưu Tại Phòng Khám Đa Khoa Khu Vực
                            if (SoNgayDieuTri == "0")
                            {
                                richTextBox_Base64.Text += (stt - 1) + "Số ngày điếu trị mã KCB 06 phải > 0" + Environment.NewLine;
                            }
                        }
                        else if (loaiKCB.Contains("nhận thuốc theo hẹn"))
                        {
                            maLoai = "07";// Nhận Thuốc Theo Hẹn
                        }
                        else if (loaiKCB.Contains("có thực hiện các dịch vụ kỹ thuật và"))
                        {
                            maLoai = "08"; // Thực Hiện Kỹ Thuật Cao 
                            if (SoNgayDieuTri == "0")
                            {
                                richTextBox_Base64.Text += (stt - 1) + "Số ngày điếu trị mã KCB 08 phải > 0" + Environment.NewLine;
                            }
                        }
                        else if (loaiKCB.Contains("điều trị nội trú dưới"))
                        {
                            maLoai = "09"; // Điều Trị Nội Trú Dưới 24 giờ
                            if (SoNgayDieuTri != "0")
                            {
                                richTextBox_Base64.Text += (stt - 1) + "Số ngày điếu trị mã KCB 09 phải = 0" + Environment.NewLine;
                            }
                        }
                        dataGridView_MS01.Rows[index].Cells["MA_LOAI_KCB_MS01"].Value = maLoai;

                        // The link in column 24 is awaited per row. While it waits, the UI thread
                        // keeps handling messages. Each string amount in the result is converted
                        // with ParseDecimal before it is stored.
                        string link = row.Cells[24].Value?.ToString();
                        var tien = await LayTienTheoLink(link);

                        dataGridView_MS01.Rows[index].Cells["T_TONGCHI_BV_MS01"].Value = ParseDecimal(tien.ThanhTienBV);
                        dataGridView_MS01.Rows[index].Cells["T_TONGCHI_BH_MS01"].Value = ParseDecimal(tien.ThanhTienBH);
                        dataGridView_MS01.Rows[index].Cells["T_BHTT_MS01"].Value = ParseDecimal(tien.BHTT);
                        dataGridView_MS01.Rows[index].Cells["T_NGUONKHAC_MS01"].Value = ParseDecimal(tien.NguonKhac);
                        dataGridView_MS01.Rows[index].Cells["T_BNTT_MS01"].Value = ParseDecimal(tien.BNTra);
                        dataGridView_MS01.Rows[index].Cells["T_BNCCT_MS01"].Value = ParseDecimal(tien.BNCungChiTra);
                        // Every row gets the facility code currently typed in txt_maCskcb.
                        dataGridView_MS01.Rows[index].Cells["MA_CSKCB_MS01"].Value = txt_maCskcb.Text.Trim();


                        // PerformStep advances by the Step of 1 set above, so Value doubles as the
                        // count of rows read.
                        progressBar2.PerformStep();
                        richTextBox_KetQua.Text = $"Đang đọc {progressBar2.Value}/{tong}";
                        // Scrolling to the new row and calling DoEvents lets the user watch
                        // progress inside the loop.
                        dataGridView_MS01.FirstDisplayedScrollingRowIndex = index;
                        Application.DoEvents();
                    }
                    progressBar2.Value = 0;
                    groupBox_XOA_ID.Visible = false;

                    // Switches to the third tab, where the MS01 grid and its XML are shown.
                    tabControl1.SelectedIndex = 2;

                    DialogResult rs = MessageBox.Show("Đọc chi tiết thành công, bạn muốn tạo XML không?", "THÔNG BÁO", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (rs == DialogResult.Yes)
                    {
                        // Answering Yes chains into btn_to_xml_Click, which can in turn chain into
                        // signing and sending.
                        btn_to_xml.PerformClick();
                    }
                }
                catch (Exception ex)
                {
                    // Any exception ends the whole loop. Rows already filled stay in the grid, and
                    // the full exception text is put in txt_code as well as shown.
                    groupBox_XOA_ID.Visible = false;
                    txt_code.Text = ex.ToString();
                    MessageBox.Show(ex.ToString(), "Lỗi E2375");
                }
            }

        }

        /// <summary>
        /// A variant of the detail read with no confirmation, progress bar or day-count checks. It
        /// removes dots from the diagnosis code, fills NGAY_VAO_NOI_TRU from the admission date in
        /// column 7, maps care types by substring with default "01", and stores the amounts as
        /// returned, without ParseDecimal.
        /// </summary>
        private async void btn_doc_chi_tiet_Click1(object sender, EventArgs e)
        {
            try
            {
                dataGridView_MS01.Rows.Clear();
                int stt = 1;
                foreach (DataGridViewRow row in dataGridView_XML_Da_De_Nghi.Rows)
                {
                    if (row.IsNewRow) continue;

                    int index = dataGridView_MS01.Rows.Add();

                    dataGridView_MS01.Rows[index].Cells["STT_MS01"].Value = stt++;
                    dataGridView_MS01.Rows[index].Cells["HO_TEN_MS01"].Value = row.Cells[4].Value?.ToString();

                    string ngaySinh = row.Cells[5].Value?.ToString();
                    if (DateTime.TryParse(ngaySinh, out DateTime ns))
                        dataGridView_MS01.Rows[index].Cells["NGAY_SINH_MS01"].Value = ns.ToString("yyyyMMddHHmm");

                    string gt = row.Cells[6].Value?.ToString().ToLower() ?? "";
                    dataGridView_MS01.Rows[index].Cells["GIOI_TINH_MS01"].Value = gt.Contains("nam") ? "1" : "2";
                    dataGridView_MS01.Rows[index].Cells["MA_THE_BHYT_MS01"].Value = row.Cells[2].Value?.ToString();

                    string icd = row.Cells[11].Value?.ToString();
                    if (!string.IsNullOrEmpty(icd))
                    {
                        var parts = icd.Split(';');
                        // Dots are stripped here, so "J18.9;I10" becomes "J189".
                        icd = parts[0].Replace(".", "").Trim(); // chỉ lấy mã đầu tiên
                    }
                    dataGridView_MS01.Rows[index].Cells["MA_BENH_CHINH_MS01"].Value = icd;

                    string ngayVao = row.Cells[7].Value?.ToString();
                    if (DateTime.TryParse(ngayVao, out DateTime nv))
                    {
                        dataGridView_MS01.Rows[index].Cells["NGAY_VAO_MS01"].Value = nv.ToString("yyyyMMddHHmm");
                        dataGridView_MS01.Rows[index].Cells["NGAY_VAO_NOI_TRU_MS01"].Value = nv.ToString("yyyyMMddHHmm");
                    }

                    string ngayRa = row.Cells[8].Value?.ToString();
                    if (DateTime.TryParse(ngayRa, out DateTime nr))
                    {
                        dataGridView_MS01.Rows[index].Cells["NGAY_RA_MS01"].Value = nr.ToString("yyyyMMddHHmm");
                        dataGridView_MS01.Rows[index].Cells["NAM_QT_MS01"].Value = nr.Year;
                        dataGridView_MS01.Rows[index].Cells["THANG_QT_MS01"].Value = nr.Month;
                    }
                    dataGridView_MS01.Rows[index].Cells["SO_NGAY_DTRI_MS01"].Value = row.Cells[10].Value?.ToString();

                    string loaiKCB = row.Cells[21].Value?.ToString().Trim().ToLower() ?? "";
                    // The order of these tests matters because the texts overlap. "điều trị nội
                    // trú ban ngày" contains both "nội trú ban ngày" and "điều trị nội trú", and
                    // testing ban ngày first yields 04. Likewise the chronic outpatient text is
                    // tested before plain "điều trị ngoại trú".
                    string maLoai = "01";
                    if (loaiKCB.Contains("khám bệnh"))
                    {
                        maLoai = "01"; // Ngoại Trú
                    }
                    else if (loaiKCB.Contains("điều trị ngoại trú các bệnh mạn tính"))
                    {
                        maLoai = "05"; // Ngoại Trú Mạn Tính
                    }
                    else if (loaiKCB.Contains("nội trú ban ngày"))
                    {
                        maLoai = "04"; // Nội trú ban ngày
                    }
                    else if (loaiKCB.Contains("điều trị nội trú"))
                    {
                        maLoai = "03"; // Điều Trị Nội Trú
                    }
                    else if (loaiKCB.Contains("điều trị ngoại trú"))
                    {
                        maLoai = "02"; // Điều Trị Ngoại Trú
                    }
                    dataGridView_MS01.Rows[index].Cells["MA_LOAI_KCB_MS01"].Value = maLoai;

                    string link = row.Cells[24].Value?.ToString();
                    var tien = await LayTienTheoLink(link);

                    dataGridView_MS01.Rows[index].Cells["T_TONGCHI_BV_MS01"].Value = tien.ThanhTienBV;
                    dataGridView_MS01.Rows[index].Cells["T_TONGCHI_BH_MS01"].Value = tien.ThanhTienBH;
                    dataGridView_MS01.Rows[index].Cells["T_BHTT_MS01"].Value = tien.BHTT;
                    dataGridView_MS01.Rows[index].Cells["T_NGUONKHAC_MS01"].Value = tien.NguonKhac;
                    dataGridView_MS01.Rows[index].Cells["T_BNTT_MS01"].Value = tien.BNTra;
                    dataGridView_MS01.Rows[index].Cells["T_BNCCT_MS01"].Value = tien.BNCungChiTra;
                    dataGridView_MS01.Rows[index].Cells["MA_CSKCB_MS01"].Value = txt_maCskcb.Text.Trim();
                    dataGridView_MS01.FirstDisplayedScrollingRowIndex = index;


                }
                tabControl1.SelectedIndex = 2;
                MessageBox.Show("Đọc chi tiết thành công");
            }
            catch (Exception ex)
            {
                txt_code.Text = ex.ToString();
                MessageBox.Show(ex.ToString(), "Lỗi E2376");
            }
        }

        /// <summary>
        /// Copies the settlement month and year from the first grid row into the text boxes,
        /// padding the month ("3" becomes "03"). It then builds the XML, and ToXML reads both
        /// values back out of the XML again.
        /// </summary>
        private void btn_to_xml_Click(object sender, EventArgs e)
        {
            richTextBox_XML_MS01.Text = "";
            if (dataGridView_MS01.Rows.Count > 0)
            {

                string thangQT = dataGridView_MS01.Rows[0].Cells["THANG_QT_MS01"]?.Value?.ToString().Trim();
                txt_ThangQT.Text = thangQT?.PadLeft(2, '0');

                string namQT = dataGridView_MS01.Rows[0].Cells["NAM_QT_MS01"]?.Value?.ToString().Trim();
                txt_NamQT.Text = namQT;
            }
            ToXML();
        }
        /// <summary>
        /// Turns the grid into a DataTable, renders it with ConvertToXml_C79, shows the result,
        /// syncs year and month from it, and offers to sign. An empty grid stops here with a
        /// message.
        /// </summary>
        private void ToXML()
        {
            try
            {
                if (dataGridView_MS01.Rows.Count == 0)
                {
                    MessageBox.Show("Chưa có dữ liệu!", "Lỗi E001");
                    return;
                }

                DataTable dt = GetDataTableFromGrid(dataGridView_MS01);


                string xml = ConvertToXml_C79(dt);

                richTextBox_XML_MS01.Text = xml;
                // Reads the first NAM_QT and THANG_QT nodes in document order, which belong to the
                // first detail record.
                LayNamThangQT_TuXML();
                DialogResult rs = MessageBox.Show("Tạo XML thành công, bạn muốn ký XML không?", "THÔNG BÁO", MessageBoxButtons.YesNo, MessageBoxIcon.Question);

                if (rs == DialogResult.Yes)
                {
                    btn_sigh.PerformClick();
                }

            }
            catch (Exception ex)
            {
                MessageBox.Show("Lỗi: " + ex.ToString(), "Lỗi E012");
            }
        }
        /// <summary>
        /// Makes one column per grid column, named by the column's Name, not its header. Every
        /// value is stored as a trimmed string and null becomes "", so a table built here never
        /// holds DateTime or DBNull values.
        /// </summary>
        private DataTable GetDataTableFromGrid(DataGridView dgv)
        {
            DataTable dt = new DataTable();

            // Tạo các cột (chỉ thêm 1 lần)
            foreach (DataGridViewColumn col in dgv.Columns)
            {
                dt.Columns.Add(col.Name);
            }

            // Lặp qua từng dòng
            foreach (DataGridViewRow row in dgv.Rows)
            {
                if (row.IsNewRow)
                    continue;

                DataRow dataRow = dt.NewRow();

                foreach (DataGridViewColumn col in dgv.Columns)
                {
                    object cellValue = row.Cells[col.Name].Value;
                    dataRow[col.Name] = cellValue == null ? "" : cellValue.ToString().Trim();

                }

                dt.Rows.Add(dataRow);
            }

            return dt;
        }
        /// <summary>
        /// Returns "" for a null or empty table. Each call produces a new "Id-" plus GUID for
        /// DS_CHITIET, so two runs over the same data differ in that attribute. Elements follow the
        /// DataTable's column order, not the order of allowColumns.
        /// </summary>
        public static string ConvertToXml_C79(DataTable dt)
        {
            if (dt == null || dt.Rows.Count == 0) return "";

            string idValue = "Id-" + Guid.NewGuid().ToString();

            // Danh sách cột muốn giữ
            string[] allowColumns =
            {
                "STT","HO_TEN","NGAY_SINH","GIOI_TINH","MA_THE_BHYT",
                "MA_BENH_CHINH","NGAY_VAO","NGAY_VAO_NOI_TRU","NGAY_RA",
                "SO_NGAY_DTRI","MA_LOAI_KCB","T_TONGCHI_BV","T_TONGCHI_BH",
                "T_BHTT","T_BNCCT","T_BNTT","T_NGUONKHAC","MA_CSKCB",
                "NAM_QT","THANG_QT"
            };


            // Node CHITIET_HS01BH
            XElement csltNode = new XElement("DS_CHITIET",
                new XAttribute("Id", idValue),

                dt.AsEnumerable().Select(row =>
                    new XElement("CHITIET_HS01BH",

                        dt.Columns.Cast<DataColumn>()
                        .Where(col =>
                        {
                            // Every "_MS01" in the name is removed and the result is uppercased
                            // before the allow-list check. Grid columns whose cleaned name is not
                            // in the list, for example a helper column, are left out of the XML.
                            string cleanName = col.ColumnName.Replace("_MS01", "").ToUpper();
                            return allowColumns.Contains(cleanName);
                        })
                        .Select(col =>
                        {
                            // The element name keeps the column's original casing; only the
                            // uppercased copy is used for filtering.
                            string elementName = col.ColumnName.Replace("_MS01", "");

                            return new XElement(elementName, FormatValue_C79(row[col]));
                        })
                    )
                )
            );

            // Node chữ ký trống
            XElement signNode = new XElement("CHUKYDONVI");

            // Resulting shape: HSTH01BH holding DS_CHITIET with one CHITIET_HS01BH per row,
            // followed by an empty CHUKYDONVI that Ky_XML later fills with the signature.
            XElement root = new XElement("HSTH01BH", csltNode, signNode);

            XDocument doc = new XDocument(new XDeclaration("1.0", "utf-8", "yes"), root);

            // XDocument.ToString returns indented text without the XML declaration, so the
            // declaration object above does not appear in the string.
            return doc.ToString();
        }

        /// <summary>
        /// null and DBNull become "", and DateTime becomes yyyyMMddHHmm. Any other value is trimmed
        /// with every CR and LF removed, so "a\r\nb" becomes "ab" and one value never spans lines.
        /// </summary>
        private static object FormatValue_C79(object value)
        {
            if (value == null || value == DBNull.Value) return "";


            if (value is DateTime dtVal)
                return dtVal.ToString("yyyyMMddHHmm");
            // Trim DataType String

            string s = value.ToString().Trim();

            // Xoá CRLF và LF nếu có
            s = s.Replace("\r", "").Replace("\n", "");

            return s;
        }
        /// <summary>
        /// Signing needs XML text in the box and a chosen certificate that has a private key;
        /// otherwise it stops with a message. The signed text replaces the box's contents, and
        /// answering Yes chains into sending. Errors show only the exception message.
        /// </summary>
        private void btn_sigh_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(richTextBox_XML_MS01.Text))
            {
                MessageBox.Show("Chưa có XML để ký!");
                return;
            }

            try
            {
                // Lấy chứng thư số từ USB/Token
                X509Certificate2 cert = Chon_Chung_Thu_So();
                if (cert == null)
                {
                    MessageBox.Show("Chưa chọn chứng thư số!");
                    return;
                }

                if (!cert.HasPrivateKey)
                {
                    MessageBox.Show("Certificate không có Private Key!");
                    return;
                }

                // Ký XML
                string signedXml = Ky_XML(richTextBox_XML_MS01.Text, cert);

                // Hiển thị kết quả lên RichTextBox
                richTextBox_XML_MS01.Text = signedXml;

                DialogResult rs = MessageBox.Show("Ký số thành công, bạn muốn gửi XML không?", "THÔNG BÁO", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (rs == DialogResult.Yes)
                {
                    btn_gui_xml_ms01.PerformClick();
                }

            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Lỗi ký số");
            }
        }
        /// <summary>
        /// Parse errors are reported but not rethrown, so the XML step still goes on to offer
        /// signing.
        /// </summary>
        private void LayNamThangQT_TuXML()
        {
            try
            {
                string xml = richTextBox_XML_MS01.Text;

                if (string.IsNullOrWhiteSpace(xml))
                    return;

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xml);

                XmlNode namNode = doc.SelectSingleNode("//NAM_QT");

                if (namNode != null)
                {
                    txt_NamQT.Text = namNode.InnerText.Trim();
                }

                XmlNode thangNode = doc.SelectSingleNode("//THANG_QT");

                if (thangNode != null)
                {
                    txt_ThangQT.Text = thangNode.InnerText.Trim().PadLeft(2, '0');
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Lỗi đọc XML");
            }
        }
        /// <summary>
        /// Lists the current user's personal certificate store, which includes token certificates
        /// registered there, in a single-selection dialog. Cancelling returns an empty collection
        /// and so null. The store is closed before the chosen certificate is returned.
        /// </summary>
        private X509Certificate2 Chon_Chung_Thu_So()
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);

            store.Open(OpenFlags.ReadOnly);

            X509Certificate2Collection certs =
                X509Certificate2UI.SelectFromCollection(
                    store.Certificates,
                    "Chọn USB Token",
                    "Chọn chứng thư số để ký XML",
                    X509SelectionFlag.SingleSelection);

            store.Close();

            if (certs.Count > 0)
                return certs[0];

            return null;
        }
        /// <summary>
        /// Signs the whole document with an enveloped RSA-SHA256 signature using SHA-256 digests.
        /// It embeds the certificate and its subject name in KeyInfo and places the Signature
        /// element inside CHUKYDONVI, replacing whatever was there. The result is OuterXml, with no
        /// indentation.
        /// </summary>
        public string Ky_XML(string xmlString, X509Certificate2 cert)
        {
            // Load XML

            XmlDocument xmlDoc = new XmlDocument();

            // With whitespace not preserved, the indentation produced by ConvertToXml_C79 is
            // dropped on load. The returned text is serialized from this same document, so it
            // matches what was digested.
            xmlDoc.PreserveWhitespace = false;

            xmlDoc.LoadXml(xmlString);



            // Tạo SignedXml

            SignedXml signedXml = new SignedXml(xmlDoc);



            // Gán khóa riêng từ token

            signedXml.SigningKey = cert.PrivateKey;



            // Cấu hình chữ ký

            signedXml.SignedInfo.SignatureMethod =

                "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";



            // Reference signature

            Reference reference = new Reference();

            // An empty Uri references the whole document. The enveloped transform below keeps the
            // Signature element itself out of the digest.
            reference.Uri = "";

            reference.DigestMethod =

                "http://www.w3.org/2001/04/xmlenc#sha256";



            XmlDsigEnvelopedSignatureTransform envelope =

                new XmlDsigEnvelopedSignatureTransform();

            // Because the enveloped transform leaves out the Signature element, inserting it into
            // CHUKYDONVI after ComputeSignature does not change the digest of the rest of the
            // document.
            reference.AddTransform(envelope);



            // Canonicalization

            XmlDsigC14NTransform c14n =

                new XmlDsigC14NTransform();

            // C14N canonicalizes the referenced content before hashing, so the digest does not
            // depend on attribute order or quote style.
            reference.AddTransform(c14n);



            signedXml.AddReference(reference);



            // KeyInfo (gửi kèm certificate hoặc chỉ đăng ký CN)

            KeyInfo keyInfo = new KeyInfo();



            // This constructor adds the signing certificate itself, so a verifier can read the
            // public key from the signature.
            KeyInfoX509Data keyInfoData =

                new KeyInfoX509Data(cert);



            // add subject name

            keyInfoData.AddSubjectName(cert.Subject);



            keyInfo.AddClause(keyInfoData);

            signedXml.KeyInfo = keyInfo;



            // Compute Signature

            signedXml.ComputeSignature();



            // Lấy XML signature

            XmlElement xmlSignatureElement =

                signedXml.GetXml();



            // 1️⃣ Tìm node CHUKYDONVI

            XmlNode chuKyNode = xmlDoc.SelectSingleNode("//CHUKYDONVI");



            // If the document has no CHUKYDONVI, one is created as the last child of the root
            // element.
            if (chuKyNode == null)

            {

                // nếu chưa có thì tạo

                chuKyNode = xmlDoc.CreateElement("CHUKYDONVI");

                // RemoveAll drops the element's children and attributes, so re-signing leaves a
                // single Signature inside it.
                xmlDoc.DocumentElement.AppendChild(chuKyNode);

            }



            // 2️⃣ Xóa chữ ký cũ nếu có

            chuKyNode.RemoveAll();



            // 3️⃣ Append signature vào trong

            chuKyNode.AppendChild(

                xmlDoc.ImportNode(xmlSignatureElement, true)

            );



            // trả XML ra RichTextBox

            return xmlDoc.OuterXml;
        }

        /// <summary>
        /// Writes Program.txt holding the executable name into the startup folder. If Update.exe is
        /// not found relative to the current working directory, it downloads the file into
        /// Folder_Path. Finally it starts Update.exe from the startup folder when that file exists.
        /// Each stage has its own try block, so a failed write or download does not stop the later
        /// stages.
        /// </summary>
        private void btnUpdate_Click(object sender, EventArgs e)
        {
            try
            {
                // Ghi tên file hiện tại ra file Program.txt
                string programFile = Path.Combine(Application.StartupPath, "Program.txt");
                File.WriteAllText(programFile, "CongGDBHYT_V2.exe");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Lỗi khi ghi file: " + ex.Message, "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            // Nếu file Update.exe chưa tồn tại thì tải về từ server
            if (!File.Exists("Update.exe"))
            {
                try
                {
                    using (var web = new System.Net.WebClient())
                    {
                        web.DownloadFile(new Uri("https://update-server.example/UPDATE/Update.exe"), Folder_Path + @"\Update.exe");
                    }
                }
                catch (Exception f)
                {
                    MessageBox.Show("Lỗi: " + f.Message, "LỖI CẬP NHẬT");
                    // bỏ qua lỗi, nếu file không tải được thì sẽ để hiển thị thông báo bên dưới
                }
            }

            // Cuối cùng mở file Update.exe
            try
            {
                string updatePath = Path.Combine(Application.StartupPath, "Update.exe");

                if (File.Exists(updatePath))
                {
                    MessageBox.Show("Thực hiện cập nhật phần mềm", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Information);

                    // Sleep blocks the UI thread for one second before the updater starts.
                    System.Threading.Thread.Sleep(1000); // chờ 1 giây
                    Application.DoEvents();

                    // The updater runs as a separate process; this application keeps running after
                    // it starts.
                    Process.Start(updatePath); // dùng ShellExecute tự động
                }
                else
                {
                    MessageBox.Show("Không tìm thấy file Update.exe!", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Lỗi khi chạy cập nhật: " + ex.Message, "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

        }

        /// <summary>
        /// Exports the MS01 grid through Excel automation, so Excel must be installed. Row 1 holds
        /// the column header texts and data starts at row 2, with every value written as a string.
        /// The default file name is MS01_, then the facility code, then a yyyyMMdd_HHmmss
        /// timestamp.
        /// </summary>
        private void btn_xuat_excel_Click(object sender, EventArgs e)
        {
            try
            {
                if (dataGridView_MS01.Rows.Count == 0)
                {
                    MessageBox.Show("Không có dữ liệu!");
                    return;
                }

                SaveFileDialog sfd = new SaveFileDialog();
                sfd.Filter = "Excel Files|*.xlsx";
                sfd.FileName = "MS01_" + txt_maCskcb.Text + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".xlsx";

                if (sfd.ShowDialog() != DialogResult.OK)
                    return;

                Microsoft.Office.Interop.Excel.Application excelApp = new Microsoft.Office.Interop.Excel.Application();
                Microsoft.Office.Interop.Excel.Workbook wb = excelApp.Workbooks.Add();
                Microsoft.Office.Interop.Excel.Worksheet ws = (Microsoft.Office.Interop.Excel.Worksheet)wb.ActiveSheet;

                ws.Name = "MS01";

                // Header
                for (int i = 0; i < dataGridView_MS01.Columns.Count; i++)
                {
                    ws.Cells[1, i + 1] = dataGridView_MS01.Columns[i].HeaderText;
                }

                // Data
                int row = 2;

                foreach (DataGridViewRow r in dataGridView_MS01.Rows)
                {
                    if (r.IsNewRow) continue;

                    for (int col = 0; col < dataGridView_MS01.Columns.Count; col++)
                    {
                        ws.Cells[row, col + 1] = r.Cells[col].Value?.ToString();
                    }

                    row++;
                }

                ws.Columns.AutoFit();

                wb.SaveAs(sfd.FileName);
                wb.Close();
                excelApp.Quit();

                MessageBox.Show("Xuất Excel thành công!");
            }
            catch (Exception ex)
            {

                MessageBox.Show(ex.ToString(), "Lỗi E2377");
            }
        }

        /// <summary>
        /// Resets the grid, the XML text and the accumulated day-count warnings together.
        /// </summary>
        private void btn_xoa_ms01_Click(object sender, EventArgs e)
        {
            dataGridView_MS01.Rows.Clear();
            richTextBox_XML_MS01.Text = "";
            richTextBox_Base64.Text = "";
        }
    }
}
