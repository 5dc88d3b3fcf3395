/*
 * Runs browser-backed tests of Main against a local Python server loaded with portal.json. The
 * fixture starts the server and makes the WebView2 browser resolve the portal host to it. It then
 * creates one Main whose browser is ready before any test runs. All three tests share that single
 * form and browser through the class fixture, reading claim amounts, the account list and card
 * details from pages the server returns.
 */
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using static CongGDBHYT_V2.Tests.TestSupport;

namespace CongGDBHYT_V2.Tests
{
    /// <summary>The portal stand-in, started on the test data, and a Main form whose browser reaches it.</summary>
    public class PortalFixture : IAsyncLifetime
    {
        /// <summary>
        /// Killed in DisposeAsync after the form is disposed.
        /// </summary>
        Process _server;
        public Main Main;

        public async Task InitializeAsync()
        {
            // portal.json is read from the test output folder.
            _server = StartServer("portal", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "portal.json"), out int port);
            // Must be set before EnsureCoreWebView2Async, because WebView2 reads these arguments
            // when its environment is created. The resolver rule sends the portal host to the
            // local port, and certificate errors are ignored so the HTTPS pages load.
            Environment.SetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS",
                $"--host-resolver-rules=MAP gdbhyt.baohiemxahoi.gov.vn 127.0.0.1:{port} --ignore-certificate-errors");
            // A fresh program folder, so no saved files from other tests are picked up.
            Main = NewMain(NewFolder());
            // Waits until the browser core exists, so tests can navigate straight away.
            await Get<WebView2>(Main, "webView21").EnsureCoreWebView2Async();
        }

        public Task DisposeAsync()
        {
            Main.Dispose();
            _server.Kill();
            return Task.CompletedTask;
        }
    }

    public class PortalTests : IClassFixture<PortalFixture>
    {
        /// <summary>
        /// The same form for every test in the class, so browser state carries from one test to the
        /// next.
        /// </summary>
        readonly Main _main;

        public PortalTests(PortalFixture portal)
        {
            _main = portal.Main;
        }

        [Fact]
        public async Task ClaimAmountsAreSummedFromTheCostTable()
        {
            // Given a relative link. The URL box shows it gets the https scheme and the portal
            // host in front.
            ThongTinTien tien = await (Task<ThongTinTien>)Call(_main, "LayTienTheoLink", "/HoSo/ChiTiet?id=1");

            Assert.Equal("https://gdbhyt.baohiemxahoi.gov.vn/HoSo/ChiTiet?id=1", Get<TextBox>(_main, "txtUrl").Text);
            // The asserted values agree with each other: 46234.5 is 41234.5 covered plus 5000
            // patient-paid, and 8246.9 is 41234.5 minus the 32987.6 fund payment.
            Assert.Equal(46234.5m, tien.ThanhTienBV);
            Assert.Equal(41234.5m, tien.ThanhTienBH);
            Assert.Equal(32987.6m, tien.BHTT);
            Assert.Equal(1000m, tien.NguonKhac);
            Assert.Equal(5000m, tien.BNTra);
            Assert.Equal(8246.9m, tien.BNCungChiTra);
        }

        [Fact]
        public async Task AccountListLeavesOutIdsThatAreNotAllDigits()
        {
            // The click only starts the fetch, which finishes later.
            Call(_main, "label12_Click", null, EventArgs.Empty);
            RichTextBox text = Get<RichTextBox>(_main, "richTextBox_LOI_THE_BHYT");
            // Polls up to 60 times at 500 ms, about 30 seconds, until the text box fills.
            for (int i = 0; i < 60 && text.Text == ""; i++)
                await Task.Delay(500);

            // Only IDs made entirely of digits are kept, numbered from 1, one per line.
            Assert.Equal("1. Lê Văn Cường | 079123456789\n2. Phạm Thị Dung | 079987654321\n", text.Text.Replace("\r", ""));
            Assert.Equal(new[] { "1|Lê Văn Cường|079123456789", "2|Phạm Thị Dung|079987654321" },
                Get<DataGridView>(_main, "dataGridView_acc").Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow)
                    .Select(r => string.Join("|", r.Cells.Cast<DataGridViewCell>().Select(c => c.Value))));
            // The handler switches to the account tab, index 3.
            Assert.Equal(3, Get<TabControl>(_main, "tabControl1").SelectedIndex);
        }

        [Fact]
        public async Task CardFieldsAreReadAndAPageWithoutThemGivesLoi()
        {
            // Reads through the fixture's browser directly rather than through Main.
            DocThongTinCheckThe doc = new DocThongTinCheckThe(Get<WebView2>(_main, "webView21"));

            KetQuaDocLink kq = await doc.LayThongTinAsync("/HoSo/ChiTiet?id=1");

            Assert.True(kq.ThanhCong);
            Assert.Equal("DN4797912345678", kq.MaThe);
            // The name comes back in capitals.
            Assert.Equal("NGUYỄN VĂN AN", kq.HoTen);
            Assert.Equal("05/03/1990", kq.NgaySinh);
            Assert.Equal("1990", kq.NamSinh);
            Assert.Equal("LK1", kq.MaLienKet);
            Assert.Equal("31/12/2025", kq.DenNgayThe);
            Assert.Equal("79001", kq.NoiDangKyKCB);

            // A page without card fields should fail with a message rather than throw.
            KetQuaDocLink khong = await doc.LayThongTinAsync("/nd75_ttdk_user");

            Assert.False(khong.ThanhCong);
            Assert.Equal("Không đọc được thông tin thẻ", khong.Loi);
        }
    }
}
