/*
 * Converts rows of a source claims grid into rows of an MS01 grid, and reads cost totals from a
 * web page shown in an embedded WebView2 control. The button handler walks the source grid row by
 * row. It copies cells by fixed column index, reformats dates, derives codes and money fields, and
 * logs rule mismatches for each row into a text box. ParseDecimal turns cell values into two-place
 * decimals for it. LayTienTheoLink navigates the embedded browser, runs a script that sums a cost
 * table, and returns the sums as a ThongTinTien, reading again up to three times while ThanhTienBV
 * is still zero.
 */
using CongGDBHYT_V2;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using TextBox = System.Windows.Forms.TextBox;

namespace CongGDBHYT_V2
{
    public partial class Main : Form
    {
        /// <summary>
        /// Rebuilds the MS01 grid from scratch on each click, so earlier output is discarded. An
        /// exception stops the conversion partway, keeps the rows already added, and is reported
        /// instead of thrown.
        /// </summary>
        private void btn_to_ms01_Click(object sender, EventArgs e)
        {
            try
            {
                dataGridView_MS01.Rows.Clear();

                // Running row number written to STT. It is incremented right after use, so the
                // messages below use stt - 1 to name the current row.
                int stt = 1;

                foreach (DataGridViewRow row in dataGridView_XML_Da_De_Nghi.Rows)
                {
                    // Skips the grid's blank entry row so it does not produce an empty MS01 row.
                    if (row.IsNewRow)
                        continue;

                    int r = dataGridView_MS01.Rows.Add();

                    // STT
                    dataGridView_MS01.Rows[r].Cells["STT_MS01"].Value = stt++;

                    // HỌ TÊN
                    dataGridView_MS01.Rows[r].Cells["HO_TEN_MS01"].Value =
                        row.Cells[4].Value?.ToString();

                    // NGÀY SINH => YYYYMMDDHHmm
                    {
                        // Parsed with the current culture. If parsing fails, the cell is left
                        // empty. For example, a value read as 5 March 1980 00:00 becomes
                        // 198003050000.
                        string dateStr = row.Cells[5].Value?.ToString();

                        if (DateTime.TryParse(dateStr, out DateTime dob))
                        {
                            dataGridView_MS01.Rows[r].Cells["NGAY_SINH_MS01"].Value =
                                dob.ToString("yyyyMMddHHmm");
                        }
                    }

                    // GIỚI TÍNH
                    {
                        // Any text containing the lower-cased substring "nam" maps to 1.
                        // Everything else, including an empty or null cell, maps to 2.
                        string gender = row.Cells[6].Value?.ToString().ToLower() ?? "";

                        dataGridView_MS01.Rows[r].Cells["GIOI_TINH_MS01"].Value =
                            gender.Contains("nam") ? "1" : "2";
                    }

                    // THẺ BHYT
                    dataGridView_MS01.Rows[r].Cells["MA_THE_BHYT_MS01"].Value =
                        row.Cells[2].Value?.ToString();

                    // MÃ BỆNH CHÍNH
                    {
                        string maBenh = row.Cells[11].Value?.ToString();

                        if (!string.IsNullOrEmpty(maBenh))
                        {
                            // Keeps only the first code of a semicolon list, so "J18; I10" becomes
                            // "J18". Null or empty values pass through unchanged.
                            maBenh = maBenh.Split(';')[0].Trim();
                        }

                        dataGridView_MS01.Rows[r].Cells["MA_BENH_CHINH_MS01"].Value = maBenh;
                    }

                    // NGÀY VÀO CÓ
                    {
                        string ngayVao = row.Cells[7].Value?.ToString();

                        if (DateTime.TryParse(ngayVao, out DateTime ngayVaoCo))
                        {
                            dataGridView_MS01.Rows[r].Cells["NGAY_VAO_MS01"].Value =
                                ngayVaoCo.ToString("yyyyMMddHHmm");
                        }
                    }

                    // NGÀY VÀO NỘI TRÚ
                    {
                        string ngayVaoNoiTru = row.Cells[9].Value?.ToString();

                        if (DateTime.TryParse(ngayVaoNoiTru, out DateTime ngayVaoNT))
                        {
                            dataGridView_MS01.Rows[r].Cells["NGAY_VAO_NOI_TRU_MS01"].Value =
                                ngayVaoNT.ToString("yyyyMMddHHmm");
                        }
                    }

                    // NGÀY RA
                    {
                        string ngayRa = row.Cells[8].Value?.ToString();

                        // Only when this date parses do the NAM_QT and THANG_QT cells get its year
                        // and month. For example, 202403050930 gives 2024 and 3. Otherwise all
                        // three cells stay empty.
                        if (DateTime.TryParse(ngayRa, out DateTime ngayRaRow))
                        {
                            dataGridView_MS01.Rows[r].Cells["NGAY_RA_MS01"].Value =
                                ngayRaRow.ToString("yyyyMMddHHmm");

                            dataGridView_MS01.Rows[r].Cells["NAM_QT_MS01"].Value =
                                ngayRaRow.Year;

                            dataGridView_MS01.Rows[r].Cells["THANG_QT_MS01"].Value =
                                ngayRaRow.Month;
                        }
                    }

                    // SỐ NGÀY ĐIỀU TRỊ
                    string soNgayDieuTri = row.Cells[10].Value?.ToString();

                    // Kept as raw text. The type checks below compare it with "0" as a string, so
                    // only the exact text 0 counts as zero, and null or "0.0" do not.
                    dataGridView_MS01.Rows[r].Cells["SO_NGAY_DTRI_MS01"].Value =
                        soNgayDieuTri;

                    // MÃ LOẠI KCB
                    {
                        // Trimmed and lower-cased so the comparisons below ignore case and
                        // surrounding spaces. A null cell becomes empty and matches no branch.
                        string loai = row.Cells[21].Value?.ToString().Trim().ToLower() ?? "";

                        // Marks that no branch matched; it is replaced by 10 further down.
                        string maLoai = "00";

                        // The first three types need an exact match, while the rest only need the
                        // text to contain the phrase, and the first matching branch wins. Each
                        // branch also checks the treatment-day text. Types 01 and 09 expect 0,
                        // type 07 has no check, and the others expect something other than 0. A
                        // mismatch appends one line to richTextBox_Base64 and does not stop the
                        // conversion.
                        if (loai == "khám bệnh")
                        {
                            maLoai = "01";
                            if (soNgayDieuTri != "0")
                            {
                                // On the third source row, stt is already 4, so the appended line
                                // starts with 3.
                                richTextBox_Base64.Text = (  richTextBox_Base64.Text +  (stt - 1).ToString() + "Số ngày điếu trị mã KCB 01 phải = 0" + Environment.NewLine  );
                            }
                        }
                        else if (loai == "điều trị ngoại trú")
                        {
                            maLoai = "02";
                            if (soNgayDieuTri == "0")
                            {
                                richTextBox_Base64.Text = (richTextBox_Base64.Text + (stt - 1).ToString() + "Số ngày điếu trị mã KCB 02 phải > 0" + Environment.NewLine );
                            }
                        }
                        else if (loai == "điều trị nội trú")
                        {
                            maLoai = "03";
                            if (soNgayDieuTri == "0")
                            {
                                richTextBox_Base64.Text = (richTextBox_Base64.Text + (stt - 1).ToString() + "Số ngày điếu trị mã KCB 03 phải > 0" + Environment.NewLine);
                            }
                        }
                        else if (loai.Contains("nội trú ban ngày"))
                        {
                            maLoai = "04";
                            if (soNgayDieuTri == "0")
                            {
                                richTextBox_Base64.Text = (richTextBox_Base64.Text + (stt - 1).ToString() + "Số ngày điếu trị mã KCB 04 phải > 0" + Environment.NewLine);
                            }
                        }
                        else if (loai.Contains("các bệnh mạn tính dài ngày có khám bệnh và lĩnh thuốc"))
                        {
                            maLoai = "05";
                            if (soNgayDieuTri == "0")
                            {
                                richTextBox_Base64.Text = (richTextBox_Base64.Text + (stt - 1).ToString() + "Số ngày điếu trị mã KCB 05 phải > 0" + Environment.NewLine);
                            }
                        }
                        else if (loai.Contains("tyt"))
                        {
                            maLoai = "06";
                            if (soNgayDieuTri == "0")
                            {
                                richTextBox_Base64.Text = (richTextBox_Base64.Text + (stt - 1).ToString() + "Số ngày điếu trị mã KCB 06 phải > 0" + Environment.NewLine);
                            }
                        }
                        else if (loai.Contains("nhận thuốc theo hẹn"))
                        {
                            maLoai = "07";
                        }
                        else if (loai.Contains("có thực hiện các dịch vụ kỹ thuật và"))
                        {
                            maLoai = "08";
                            if (soNgayDieuTri == "0")
                            {
                                richTextBox_Base64.Text = (richTextBox_Base64.Text + (stt - 1).ToString() + "Số ngày điếu trị mã KCB 08 phải > 0" + Environment.NewLine);
                            }
                        }
                        else if (loai.Contains("điều trị nội trú dưới")){
                            maLoai = "09";
                            if (soNgayDieuTri != "0")
                            {
                                richTextBox_Base64.Text = (richTextBox_Base64.Text + (stt - 1).ToString() + "Số ngày điếu trị mã KCB 09 phải = 0" + Environment.NewLine);
                            }
                        }

                        // An unmatched type shows a message box for that row and is then written
                        // as 10.
                        if (maLoai == "00")
                        {
                            MessageBox.Show("maLoai= 00");
                            maLoai = "10";
                        }

                        dataGridView_MS01.Rows[r].Cells["MA_LOAI_KCB_MS01"].Value = maLoai;
                    }

                    // TIỀN
                    decimal tongChi = ParseDecimal(row.Cells[13].Value);  // Tổng chi BV
                    decimal bnTra = ParseDecimal(row.Cells[14].Value);  // BN trả 
                    decimal bhtt = ParseDecimal(row.Cells[15].Value);  // BHTT

                    dataGridView_MS01.Rows[r].Cells["T_TONGCHI_BV_MS01"].Value = tongChi;
                    // The T_TONGCHI_BH cell is the sum of the two parsed amounts. For example,
                    // 200000 from column 14 and 800000 from column 15 give 1000000.
                    dataGridView_MS01.Rows[r].Cells["T_TONGCHI_BH_MS01"].Value = bnTra + bhtt;
                    dataGridView_MS01.Rows[r].Cells["T_BHTT_MS01"].Value = bhtt;
                    dataGridView_MS01.Rows[r].Cells["T_BNCCT_MS01"].Value = bnTra;
                    dataGridView_MS01.Rows[r].Cells["T_BNTT_MS01"].Value = 0;
                    dataGridView_MS01.Rows[r].Cells["T_NGUONKHAC_MS01"].Value = 0; // Loại bỏ tiền BNTT không bảo hiểm trả
                    dataGridView_MS01.Rows[r].Cells["MA_CSKCB_MS01"].Value = txt_maCskcb.Text.Trim(); // MÃ CƠ SỞ KCB ( Nằm ở tab thông tin đăng nhập)
                }

                tabControl1.SelectedIndex = 2;                // chuyển tab tự lắng nghe
            }
            catch (Exception erro)
            {
                // The full exception text, stack trace included, goes both into txt_code and into
                // a message box.
                txt_code.Text = erro.ToString();
                MessageBox.Show(erro.ToString(), "Lỗi E2374");
            }
        }

        /// <summary>
        /// Converts a grid cell value to a decimal rounded to two places, returning 0 for null,
        /// unparsable text or any exception. Commas become dots before an invariant-culture parse,
        /// so "2,675" becomes 2.675 and then 2.68, because midpoints round away from zero.
        /// </summary>
        private decimal ParseDecimal(object value)
        {
            try
            {
                if (value == null)
                    return 0;

                string text = value.ToString().Trim();

                text = text.Replace(",", ".");

                if (decimal.TryParse(
                        text,
                        System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out decimal result))
                {
                    return Math.Round(result, 2, MidpointRounding.AwayFromZero);
                }

                return 0;
            }
            catch
            {
                return 0;
            }
        }

        private void dataGridView_MS01_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {

        }

        /// <summary>
        /// Loads a cost page in webView21 and returns the summed amounts without throwing. Any
        /// failure is written to txt_code, and the result is returned with whatever amounts were
        /// already set. A null url throws at StartsWith inside the try, so it yields all zeros.
        /// </summary>
        private async Task<ThongTinTien> LayTienTheoLink(string url)
        {
            ThongTinTien kq = new ThongTinTien();
            try
            {
                // A path without an http prefix is treated as relative and joined to a fixed site
                // root before it is shown and navigated.
                if (!url.StartsWith("http"))
                {
                    url = "https://gdbhyt.baohiemxahoi.gov.vn" + url;
                }
                txtUrl.Text = url;

                webView21.CoreWebView2.Navigate(url);

                // Awaited so the reads below begin only after it completes.
                await ChoTrangLoadXong();

                // Runs inside the page. It sums six amount columns over the rows of the table with
                // id treeListChiPhi_D that have at least 18 cells and a non-empty third cell,
                // skips the percent column, and returns the totals as a JSON string. Its toNumber
                // drops dots, turns the first comma into a dot and strips other characters, so
                // "1.234.567,5" becomes 1234567.5. Blank or unparsable text counts as 0.
                string js =
        @"
(function () {

    function toNumber(v)
    {
        if(!v)
            return 0;

        v = v.replace(/\./g,'')
             .replace(',', '.')
             .replace(/[^0-9.-]/g,'');

        let n = parseFloat(v);

        return isNaN(n) ? 0 : n;
    }

    let rows =
        document.querySelectorAll('#treeListChiPhi_D tr');

    let thanhTienBV = 0;
    let thanhTienBH = 0;
    let bhytTT = 0;
    let nguonKhac = 0;
    let bnTra = 0;
    let bnCungChiTra = 0;

    rows.forEach(r =>
    {
        let tds = r.querySelectorAll('td');

        if(tds.length >= 18)
        {
            let maDV =
                tds[2].innerText.trim();

            // bỏ dòng group/footer
            if(maDV == '')
                return;

            thanhTienBV +=
                toNumber(tds[11].innerText);

            thanhTienBH +=
                toNumber(tds[12].innerText);

            // cột 13 là %
            bhytTT +=
                toNumber(tds[14].innerText);

            nguonKhac +=
                toNumber(tds[15].innerText);

            bnTra +=
                toNumber(tds[16].innerText);

            bnCungChiTra +=
                toNumber(tds[17].innerText);
        }
    });

    return JSON.stringify({
        thanhTienBV: thanhTienBV,
        thanhTienBH: thanhTienBH,
        bhytTT: bhytTT,
        nguonKhac: nguonKhac,
        bnTra: bnTra,
        bnCungChiTra: bnCungChiTra
    });

})();
";



                // Makes up to three reads, each after a 1.5 second pause, and stops early once
                // ThanhTienBV is positive. If all three read zero, the last read's values are
                // returned.
                for (int lan = 1; lan <= 3; lan++)
                {
                    await Task.Delay(1500);
                    // ExecuteScriptAsync returns the script's result JSON-encoded, so the string
                    // arrives wrapped in quotes with its inner quotes escaped. Trimming the quotes
                    // and unescaping restores the plain object text for Json.NET.
                    string json = await webView21.ExecuteScriptAsync(js);

                    json = json.Trim('"');

                    json = System.Text.RegularExpressions.Regex.Unescape(json);

                    dynamic obj = Newtonsoft.Json.JsonConvert.DeserializeObject(json);

                    // The script key bhytTT fills BHTT, and each other key fills the property of
                    // the same name.
                    kq.ThanhTienBV = Convert.ToDecimal(obj.thanhTienBV);
                    kq.ThanhTienBH = Convert.ToDecimal(obj.thanhTienBH);
                    kq.BHTT = Convert.ToDecimal(obj.bhytTT);
                    kq.NguonKhac = Convert.ToDecimal(obj.nguonKhac);
                    kq.BNTra = Convert.ToDecimal(obj.bnTra);
                    kq.BNCungChiTra = Convert.ToDecimal(obj.bnCungChiTra);

                    if (kq.ThanhTienBV > 0)
                    {
                        break;
                    }

                    // Reached only after a zero ThanhTienBV, so txt_code shows which attempt is
                    // being repeated.
                    txt_code.Text = "Đọc lại lần " + lan + " : " + url;
                }
            }
            catch (Exception ex)
            {
                txt_code.Text = ex.ToString();
            }

            return kq;
        }
    }

    /// <summary>
    /// The amounts summed from one claim's cost table.
    /// </summary>
    public class ThongTinTien
    {
        /// <summary>
        /// All six amounts default to 0, which is what callers get when the page read fails or
        /// finds no matching rows.
        /// </summary>
        public decimal ThanhTienBV { get; set; }
        public decimal ThanhTienBH { get; set; }
        public decimal BHTT { get; set; }
        public decimal NguonKhac { get; set; }
        public decimal BNTra { get; set; }
        public decimal BNCungChiTra { get; set; }
    }
}
