/*
 * Exercises the Main form's claim-to-MS01 flow and its helpers through reflection. Rows put into
 * the submitted-claims grid are turned into the MS01 grid by the button handler. That grid becomes
 * a DataTable, then XML, and the XML is signed and checked with a freshly made certificate. Other
 * tests round-trip the account list and unit code through files in a new program folder, and check
 * that a refused licence request shows its status on a label. Each test builds its own Main, so
 * nothing carries over except files and the http_proxy variable, which is cleared afterwards.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using Xunit;
using static CongGDBHYT_V2.Tests.TestSupport;

namespace CongGDBHYT_V2.Tests
{
    public class MainTests
    {
        /// <summary>
        /// Fills one row of the submitted-claims grid by column position. Only the listed indexes
        /// are set and the rest stay null. Every row shares the same card number and visit times,
        /// so tests vary only name, gender, disease codes, day count, visit type and money.
        /// </summary>
        static void AddClaim(DataGridView grid, string hoTen, string gioiTinh, string maBenh, string soNgay, string loai, string tongChi, string bnTra, string bhtt)
        {
            // Sized to 25 so that index 21, the visit type, falls inside the row.
            object[] row = new object[25];
            row[2] = "DN4797912345678";
            row[4] = hoTen;
            row[5] = "1990-03-05";
            row[6] = gioiTinh;
            row[7] = "2025-10-02 08:15";
            row[8] = "2025-10-04 10:30";
            row[9] = "2025-10-02 09:00";
            row[10] = soNgay;
            row[11] = maBenh;
            row[13] = tongChi;
            row[14] = bnTra;
            row[15] = bhtt;
            row[21] = loai;
            grid.Rows.Add(row);
        }

        [Fact]
        public void Ms01TableIsBuiltFromTheClaimRows()
        {
            Main main = NewMain();
            Get<TextBox>(main, "txt_maCskcb").Text = " 79001 ";
            DataGridView claims = Get<DataGridView>(main, "dataGridView_XML_Da_De_Nghi");
            // The disease list "J18;I10" should yield only J18 as the main code. The fund payment
            // "800,456" is expected as 800.46, so the comma counts as the decimal point and the
            // value is rounded to two places.
            AddClaim(claims, "Nguyễn Văn An", "Nam", "J18;I10", "1", "Khám bệnh", "1000", "200", "800,456");
            // The total "abc" should come out as 0. Zero days for inpatient type 03 gives the
            // second warning.
            AddClaim(claims, "Trần Thị Bình", "Nữ", "I10", "0", "Điều trị nội trú", "abc", "", "");
            // Neither gender nor visit type given: the unknown type's message is shown, then "10".
            AddClaim(claims, "Lê Cường", null, "I10", "1", null, "1", "", "");
            // Started before the click because the handler opens a modal dialog, and the test
            // would stay blocked there until something closes it.
            Timer dong = CloseMessageBoxes();

            Call(main, "btn_to_ms01_Click", null, EventArgs.Empty);

            DataGridView ms01 = Get<DataGridView>(main, "dataGridView_MS01");
            Assert.Equal(3, ms01.Rows.Count);
            DataGridViewCellCollection r = ms01.Rows[0].Cells;
            Assert.Equal(1, r["STT_MS01"].Value);
            Assert.Equal("199003050000", r["NGAY_SINH_MS01"].Value);
            Assert.Equal("1", r["GIOI_TINH_MS01"].Value);
            Assert.Equal("J18", r["MA_BENH_CHINH_MS01"].Value);
            Assert.Equal("202510041030", r["NGAY_RA_MS01"].Value);
            Assert.Equal(2025, r["NAM_QT_MS01"].Value);
            Assert.Equal(10, r["THANG_QT_MS01"].Value);
            // Visit types map as "Khám bệnh" to 01 and "Điều trị nội trú" to 03. "Điều trị ngoại
            // trú" maps to 02, as the XML test shows.
            Assert.Equal("01", r["MA_LOAI_KCB_MS01"].Value);
            Assert.Equal(1000m, r["T_TONGCHI_BV_MS01"].Value);
            Assert.Equal(800.46m, r["T_BHTT_MS01"].Value);
            // 1000.46 is the patient share 200 plus the fund payment 800.46, not the hospital
            // total of 1000.
            Assert.Equal(1000.46m, r["T_TONGCHI_BH_MS01"].Value);
            // The spaces typed around the unit code are trimmed away.
            Assert.Equal("79001", r["MA_CSKCB_MS01"].Value);
            DataGridViewCellCollection r2 = ms01.Rows[1].Cells;
            Assert.Equal("2", r2["GIOI_TINH_MS01"].Value);
            Assert.Equal("03", r2["MA_LOAI_KCB_MS01"].Value);
            Assert.Equal(0m, r2["T_TONGCHI_BV_MS01"].Value);
            // A null gender gives "2", the same as "Nữ".
            Assert.Equal("2", ms01.Rows[2].Cells["GIOI_TINH_MS01"].Value);
            Assert.Equal("10", ms01.Rows[2].Cells["MA_LOAI_KCB_MS01"].Value);
            // Only one modal is closed across all three rows.
            Assert.Equal(1, dong.Tag);
            // Each day-count warning names the STT of its row, one warning a line.
            Assert.Equal("1Số ngày điếu trị mã KCB 01 phải = 0\n" + "2Số ngày điếu trị mã KCB 03 phải > 0\n",
                Get<RichTextBox>(main, "richTextBox_Base64").Text.Replace("\r", ""));
            // After building, the handler switches to the MS01 tab, index 2.
            Assert.Equal(2, Get<TabControl>(main, "tabControl1").SelectedIndex);

            // Pressing again replaces the rows.
            Call(main, "btn_to_ms01_Click", null, EventArgs.Empty);
            // Kept running through the second press, which raises the same modal again.
            dong.Stop();
            Assert.Equal(3, ms01.Rows.Count);
        }

        /// <summary>
        /// Builds MS01 from one outpatient claim of three days and returns its XML. The order is
        /// required: fill the grid, convert the grid to a DataTable, then call the static
        /// converter. The unit code box is left empty, so MA_CSKCB comes out blank.
        /// </summary>
        static string Ms01Xml(Main main)
        {
            DataGridView claims = Get<DataGridView>(main, "dataGridView_XML_Da_De_Nghi");
            AddClaim(claims, "Nguyễn Văn An", "Nam", "J18", "3", "Điều trị ngoại trú", "1000", "200", "800");
            Call(main, "btn_to_ms01_Click", null, EventArgs.Empty);
            DataTable dt = (DataTable)Call(main, "GetDataTableFromGrid", Get<DataGridView>(main, "dataGridView_MS01"));
            return (string)Call(typeof(Main), "ConvertToXml_C79", dt);
        }

        [Fact]
        public void Ms01XmlHoldsOneElementPerColumnWithoutTheSuffix()
        {
            XDocument doc = XDocument.Parse(Ms01Xml(NewMain()));

            Assert.Equal("HSTH01BH", doc.Root.Name.LocalName);
            XElement ds = doc.Root.Element("DS_CHITIET");
            Assert.StartsWith("Id-", (string)ds.Attribute("Id"));
            XElement ct = ds.Element("CHITIET_HS01BH");
            // Each claim gives 20 child elements, from STT through THANG_QT, named after the MS01
            // columns without their "_MS01" ending.
            Assert.Equal(20, ct.Elements().Count());
            Assert.Equal("STT", ct.Elements().First().Name.LocalName);
            Assert.Equal("THANG_QT", ct.Elements().Last().Name.LocalName);
            Assert.Equal("02", (string)ct.Element("MA_LOAI_KCB"));
            Assert.Equal("", (string)ct.Element("MA_CSKCB"));
            // The unit signature element is already in the unsigned document.
            Assert.NotNull(doc.Root.Element("CHUKYDONVI"));
            // An empty table gives an empty string, not a document.
            Assert.Equal("", (string)Call(typeof(Main), "ConvertToXml_C79", new DataTable()));
        }

        [Fact]
        public void SignedXmlVerifiesAndFailsOnceChanged()
        {
            string dir = NewFolder();
            string key = Path.Combine(dir, "key.pem"), crt = Path.Combine(dir, "cert.pem"), pfx = Path.Combine(dir, "cert.pfx");
            // Self-signed RSA certificate with an unencrypted key (-nodes), used only for this
            // test.
            Run("openssl", $"req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=Test -keyout {key} -out {crt}");
            // Packs key and certificate into a PFX protected by the password "test", which the
            // next line loads.
            Run("openssl", $"pkcs12 -export -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1 -inkey {key} -in {crt} -out {pfx} -passout pass:test");
            X509Certificate2 cert = new X509Certificate2(pfx, "test", X509KeyStorageFlags.Exportable);
            Main main = NewMain();

            string signed = main.Ky_XML(Ms01Xml(main), cert);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(signed);
            // Found by local name under CHUKYDONVI because the Signature element sits in the
            // XML-DSig namespace.
            XmlElement signature = (XmlElement)doc.SelectSingleNode("//CHUKYDONVI/*[local-name()='Signature']");
            SignedXml check = new SignedXml(doc);
            check.LoadXml(signature);
            // Passing true checks only the signature value and skips chain trust, which a
            // self-signed certificate would not pass.
            Assert.True(check.CheckSignature(cert, true));

            // Changing a name must break the check, which shows HO_TEN is covered by the signed
            // reference.
            doc.SelectSingleNode("//HO_TEN").InnerText = "Người khác";
            check = new SignedXml(doc);
            check.LoadXml(signature);
            Assert.False(check.CheckSignature(cert, true));
        }

        [Fact]
        public void SavedAccountListIsReadBack()
        {
            string dir = NewFolder();
            Main main = NewMain(dir);
            DataGridView acc = Get<DataGridView>(main, "dataGridView_acc");
            // Cells are STT, name and ID number.
            acc.Rows.Add(7, "Lê Văn Cường", "079123456789");
            acc.Rows.Add(8, null, "079987654321");
            Call(main, "LuuDanhSachAcc");
            // Adds a blank line, a whitespace-only line and a line with an extra third field, to
            // show what the loader tolerates.
            File.AppendAllText(Path.Combine(dir, "DanhSachAcc.txt"), "\r\n   \r\nVõ Hà|079111222333|thừa\r\n");

            Main again = NewMain(dir);
            DataGridView read = Get<DataGridView>(again, "dataGridView_acc");
            // A leftover row that loading must clear.
            read.Rows.Add(1, "cũ", "1");
            Call(again, "LoadDanhSachAcc");

            // STT is renumbered 1 to 3 instead of the saved 7 and 8. The null name reads back
            // empty, blank lines are skipped, the extra field is dropped and the leftover row is
            // gone.
            Assert.Equal(new[] { "1|Lê Văn Cường|079123456789", "2||079987654321", "3|Võ Hà|079111222333" },
                read.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow)
                    .Select(r => string.Join("|", r.Cells.Cast<DataGridViewCell>().Select(c => c.Value))));
        }

        [Fact]
        public void UnitCodeIsSavedAndReadBack()
        {
            string dir = NewFolder();
            Main main = NewMain(dir);
            Get<TextBox>(main, "txt_maCskcb").Text = " 79001 ";
            Call(main, "LuuThongTinDonVi");

            Main again = NewMain(dir);
            Call(again, "LoadThongTinDonVi");

            // The trim survives the save-and-load round trip into a second Main using the same
            // folder.
            Assert.Equal("79001", Get<TextBox>(again, "txt_maCskcb").Text);
        }

        [Fact]
        public async Task LicenceRefusalIsShown()
        {
            // The server is given an empty temporary folder.
            Process server = StartServer("update-server", NewFolder(), out int port);
            try
            {
                // The setting the README gives: the maker's host is reached through the stand-in.
                Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + port);
                Main main = NewMain();
                Get<TextBox>(main, "txt_maCskcb").Text = "79001";

                await (Task)Call(main, "LayLicense");

                // The server's 403 status ends up in the expiry-date label.
                Assert.Equal("Chưa được cấp license (403)", Get<Label>(main, "lbl_ngay_het_han").Text);
            }
            finally
            {
                // Cleared so that later tests send HTTP directly rather than through the local
                // server.
                Environment.SetEnvironmentVariable("http_proxy", null);
                server.Kill();
            }
        }
    }
}
