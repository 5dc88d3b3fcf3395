/*
 * Saves the account grid and the unit code to text files beside the executable, checks the unit's
 * licence over HTTP, and drives the embedded WebView2 page to collect name and CCCD pairs into the
 * grid. On form load the two files are read first, then the browser is started, then the licence
 * is checked, because the licence request is built from the unit code just loaded. The accounts
 * file holds one 'name|CCCD' line per grid row, and the row counter is rebuilt on each load rather
 * than stored. The page path navigates and clicks with fixed delays, then parses the page HTML
 * with regular expressions and adds the matches to the same grid the file uses.
 */
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security;
using System.Threading.Tasks;
using System.Security.Cryptography;

using Tesseract;

namespace CongGDBHYT_V2
{
    public partial class Main : Form
    {
        /// <summary>
        /// The program's folder, which holds the account list, the unit info and Update.exe.
        /// </summary>
        string Folder_Path = Application.StartupPath;

        /// <summary>
        /// Rebuilt from Folder_Path on each access; each line is 'name|CCCD' as written by
        /// LuuDanhSachAcc.
        /// </summary>
        string fileAcc => Path.Combine(Folder_Path, "DanhSachAcc.txt");

        string fileDonVi => Path.Combine(Folder_Path, "ThongTinDonVi.txt");

        /// <summary>
        /// The saved account list and unit code are read back before the browser starts; the
        /// licence is asked for last, for the unit code just read.
        /// </summary>
        private async void Main_Load(object sender, EventArgs e)
        {
            LoadDanhSachAcc();
            LoadThongTinDonVi();

            try
            {
                // If this throws, the exception text goes into txt_code and loading still goes on
                // to the licence check.
                await webView21.EnsureCoreWebView2Async();
            }
            catch (Exception ex)
            {
                txt_code.Text = ex.ToString();
            }

            await LayLicense();
        }

        private Task ChoTrangLoadXong()
        {
            // A new DocThongTinCheckThe is made over the same webView21 on every call, and only
            // its returned task is passed on.
            return new DocThongTinCheckThe(webView21).ChoTrangLoadXong();
        }

        /// <summary>
        /// Overwrites the unit file with the unit code (txt_maCskcb).
        /// </summary>
        private void LuuThongTinDonVi()
        {
            try
            {
                File.WriteAllText(fileDonVi, txt_maCskcb.Text.Trim());
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Lỗi E2362");
            }
        }

        private void LoadThongTinDonVi()
        {
            try
            {
                // A missing file leaves txt_maCskcb as it was, and a read error is shown without
                // stopping Main_Load.
                if (File.Exists(fileDonVi))
                    txt_maCskcb.Text = File.ReadAllText(fileDonVi).Trim();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Lỗi E2363");
            }
        }

        /// <summary>
        /// Asks the licence server for this unit's expiry date. Anything but a date in a
        /// successful answer means no licence was given.
        /// </summary>
        private async Task LayLicense()
        {
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    // EscapeDataString keeps the whole code in one path segment, so a space
                    // becomes %20 and a '/' becomes %2F instead of adding a path level.
                    HttpResponseMessage res = await client.GetAsync(
                        "http://update-server.example/LICENSE/" + Uri.EscapeDataString(txt_maCskcb.Text.Trim()));

                    string ngay = (await res.Content.ReadAsStringAsync()).Trim();

                    // Both checks must pass. A 200 answer whose body is not a date still gets the
                    // no-licence text with (200), and a 404 gets (404). TryParse follows the
                    // current culture, while the label always shows dd/MM/yyyy.
                    if (res.IsSuccessStatusCode && DateTime.TryParse(ngay, out DateTime ngayHetHan))
                        lbl_ngay_het_han.Text = "Ngày hết hạn: " + ngayHetHan.ToString("dd/MM/yyyy");
                    else
                        lbl_ngay_het_han.Text = "Chưa được cấp license (" + (int)res.StatusCode + ")";
                }
            }
            catch (Exception ex)
            {
                // Network failures and timeouts land here, so a failed check still leaves a
                // message in the label.
                lbl_ngay_het_han.Text = "Không kiểm tra được license: " + ex.Message;
            }
        }

        private void LuuDanhSachAcc()
        {
            try
            {
                List<string> lines = new List<string>();

                // The grid's new-row placeholder is skipped so that no empty line is written; the
                // row-number column is not saved.
                foreach (DataGridViewRow row in dataGridView_acc.Rows)
                {
                    if (row.IsNewRow)
                        continue;

                    string hoten =
                        row.Cells["HOTEN_ACC"].Value?.ToString();

                    string cccd =
                        row.Cells["CCCD_ACC"].Value?.ToString();

                    // A null cell concatenates as an empty string, so a row with no CCCD is
                    // written as 'name|'. The format relies on neither field containing '|'.
                    lines.Add(
                        hoten + "|" + cccd
                    );
                }

                // The whole file is replaced each time, so a row deleted from the grid disappears
                // from the file on the next save.
                File.WriteAllLines(fileAcc, lines);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Lỗi E2360");
            }
        }

        private void LoadDanhSachAcc()
        {
            try
            {
                // With no file the grid is left as it is; with a file it is cleared first, so
                // loading twice does not duplicate rows.
                if (!File.Exists(fileAcc))
                    return;

                dataGridView_acc.Rows.Clear();

                string[] lines = File.ReadAllLines(fileAcc);

                int stt = 1;

                foreach (string line in lines)
                {
                    // Blank lines do not advance stt, so numbering stays 1, 2, 3 over the
                    // remaining lines.
                    if (string.IsNullOrWhiteSpace(line))
                    {
                        continue;
                    }

                    // Split always yields at least one part, so the line 'Name' gives hoTen 'Name'
                    // and an empty cccd, while 'A|1|x' keeps only 'A' and '1'.
                    string[] parts = line.Split('|');

                    string hoTen = "";
                    string cccd = "";

                    if (parts.Length > 0)
                        hoTen = parts[0];

                    if (parts.Length > 1)
                        cccd = parts[1];

                    dataGridView_acc.Rows.Add(
                        stt,
                        hoTen,
                        cccd
                    );
                    stt++;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Lỗi E2361");
            }
        }

        private async void button_TEST_Click(
            object sender,
            EventArgs e
        )
        {
            await webView21.ExecuteScriptAsync(
                "document.getElementById('btnSearch_CD').click()"
            );
        }

        private void label13_Click(object sender, EventArgs e)
        {
            groupBox_XOA_ID.Visible = false;
        }

        private void lblUser_Click(object sender, EventArgs e)
        {
            // This only saves the code; the licence is checked again through
            // lbl_ngay_het_han_Click.
            LuuThongTinDonVi();
        }

        private async void lbl_ngay_het_han_Click(
            object sender,
            EventArgs e
        )
        {
            await LayLicense();
        }

        private void label_lu_ds_acc_Click(
            object sender,
            EventArgs e
        )
        {
            LuuDanhSachAcc();
        }

        private async void label12_Click(
            object sender,
            EventArgs e
        )
        {
            try
            {
                // The address is fixed and written into txtUrl, replacing whatever the user typed
                // there.
                txtUrl.Text = "https://gdbhyt.baohiemxahoi.gov.vn/nd75_ttdk_user";

                string url =
                   txtUrl.Text.Trim();

                if (!url.StartsWith("http"))
                    url = "https://" + url;

                webView21.CoreWebView2.Navigate(url);

                tabControl1.SelectedIndex = 0;

                // The steps are timed by fixed waits (5 s, 1.5 s, 4 s and 5 s, about 15.5 s in
                // all), not by page events. Each script first checks that its element exists, so
                // on a slow page a step can silently do nothing.
                await Task.Delay(5000);

                await webView21.ExecuteScriptAsync(@"
            if(window.cbbTrangThai)
            {
                cbbTrangThai.SetSelectedIndex(3);
            }
        ");

                await Task.Delay(1500);

                await webView21.ExecuteScriptAsync(@"
            if(document.getElementById('btnSearch_CD'))
            {
                document.getElementById('btnSearch_CD').click();
            }
        ");

                await Task.Delay(4000);

                await webView21.ExecuteScriptAsync(@"
            var obj =
                document.getElementById('gvEditing_DXPagerBottom_PSP_DXI5_');

            if(obj)
            {
                obj.click();
            }
        ");

                await Task.Delay(5000);
                await GetTatCaCCCDVaHoTen();
            }
            catch (Exception ex)
            {
                // Failures, including CoreWebView2 still being null when the browser never
                // started, are shown with the full stack trace.
                MessageBox.Show(ex.ToString(), "Lỗi E23562");
            }
        }
        public async Task GetTatCaCCCDVaHoTen()
        {
            try
            {
                richTextBox_LOI_THE_BHYT.Clear();

                string html =
                    await webView21.ExecuteScriptAsync(
                        "document.documentElement.outerHTML"
                    );

                // ExecuteScriptAsync returns its result JSON-encoded as a quoted, escaped string.
                // Unescape restores sequences such as \" and \n, and Trim('"') removes the outer
                // quotes.
                html =
                    Regex.Unescape(html)
                    .Trim('"');

                // After each cell whose id matches gvEditing_tccell<n>_5, group 1 takes the text
                // of the next <p> and group 2 the next td with class 'dxgv dx-ac'. Singleline lets
                // .*? cross line breaks.
                MatchCollection matches =
                    Regex.Matches(
                        html,

                        "gvEditing_tccell\\d+_5.*?" +
                        "<p.*?>(.*?)</p>.*?" +
                        "<td class=\"dxgv dx-ac\">(.*?)</td>",

                        RegexOptions.Singleline
                    );

                int stt = 1;

                foreach (Match m in matches)
                {
                    try
                    {
                        // Inner tags are stripped before HtmlDecode, so '<b>A &amp; B</b>' becomes
                        // 'A & B'. The CCCD below is stripped but not decoded.
                        string hoTen =
                            WebUtility.HtmlDecode(
                                Regex.Replace(
                                    m.Groups[1].Value,
                                    "<.*?>",
                                    ""
                                ).Trim()
                            );

                        string cccd =
                            Regex.Replace(
                                m.Groups[2].Value,
                                "<.*?>",
                                ""
                            ).Trim();

                        // LỌC
                        if (
                            string.IsNullOrWhiteSpace(cccd)
                            || !cccd.All(char.IsDigit)
                            || cccd.Length < 9
                        )
                        {
                            // A row is dropped when its CCCD is empty, has any non-digit, or is
                            // shorter than 9 characters. '012345678' passes, while '12345678' and
                            // '0123-45678' fail. Dropped rows do not advance stt.
                            continue;
                        }

                        // TABLE
                        dataGridView_acc.Rows.Add(
                            stt,
                            hoTen,
                            cccd
                        );
                        // The grid is not cleared first, so these rows follow any rows loaded from
                        // the file, with numbering restarting at 1.
                        richTextBox_LOI_THE_BHYT.AppendText(
                            $"{stt}. {hoTen} | {cccd}" +
                            Environment.NewLine
                        );
                        stt++;
                    }
                    catch
                    {

                    }
                }

                // When stt is still 1, no match passed the filter, so the not-found message
                // replaces the text.
                if (stt == 1)
                {
                    richTextBox_LOI_THE_BHYT.Text =
                        "Không tìm thấy dữ liệu";
                }
            }
            catch (Exception ex)
            {
                richTextBox_LOI_THE_BHYT.Text = ex.ToString();
            }

            // This runs after the catch as well, so tab 3 is shown whether parsing succeeded or
            // failed.
            tabControl1.SelectedIndex = 3;
        }

        protected override void Dispose(bool disposing)
        {
            // Designer components are released only on explicit disposal, and the base class is
            // disposed in both cases.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
