// Stand-in for Microsoft Edge WebView2 (Edge's runtime is Windows only): the WinForms control and
// its CoreWebView2, with only the members this program calls. It drives Debian's chromium,
// headless, through PuppeteerSharp, and adds the arguments found in the environment variable
// WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS, the variable WebView2 itself reads.
using PuppeteerSharp;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
        readonly IBrowser _browser;
        readonly IPage _page;
        Task _navigation = Task.CompletedTask;

        CoreWebView2(IBrowser browser, IPage page)
        {
            _browser = browser;
            _page = page;
        }

        internal static async Task<CoreWebView2> CreateAsync()
        {
            string extra = Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS") ?? "";
            // Arguments are split on spaces that start a new "--" switch, so a value such as
            // "MAP host 127.0.0.1:PORT" stays whole.
            string[] args = new[] { "--no-sandbox", "--disable-gpu", "--no-first-run",
                    "--disable-background-networking", "--disable-component-update", "--disable-sync" }
                .Concat(Regex.Split(extra.Trim(), @"\s+(?=--)").Where(a => a.Length > 0)
                    // The launcher joins the arguments into one command line, so a value with
                    // spaces is quoted.
                    .Select(a => Regex.Replace(a, "^(--[^=]+=)(.* .*)$", "$1\"$2\"")))
                .ToArray();
            IBrowser browser = await Puppeteer.LaunchAsync(new LaunchOptions
            {
                ExecutablePath = "/usr/bin/chromium",
                Headless = true,
                Args = args,
            }).ConfigureAwait(false);
            IPage page = (await browser.PagesAsync().ConfigureAwait(false)).FirstOrDefault()
                ?? await browser.NewPageAsync().ConfigureAwait(false);
            return new CoreWebView2(browser, page);
        }

        /// <summary>Starts the navigation and returns at once, as WebView2's does.</summary>
        public void Navigate(string uri)
        {
            _navigation = _page.GoToAsync(uri, WaitUntilNavigation.Load);
        }

        /// <summary>
        /// Runs the script once the navigation under way has loaded, and returns its result
        /// JSON-encoded: "null" for none, a string as a JSON string literal.
        /// </summary>
        public async Task<string> ExecuteScriptAsync(string javaScript)
        {
            try
            {
                await _navigation.ConfigureAwait(false);
            }
            catch (Exception)
            {
                // A failed navigation leaves the error page, which the script then reads.
            }
            var result = await _page.EvaluateExpressionAsync<System.Text.Json.JsonElement?>(javaScript).ConfigureAwait(false);
            return result.HasValue && result.Value.ValueKind != System.Text.Json.JsonValueKind.Undefined ? result.Value.GetRawText() : "null";
        }

        internal void Close()
        {
            _browser.CloseAsync().Wait(5000);
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public async Task EnsureCoreWebView2Async()
        {
            if (CoreWebView2 == null)
                CoreWebView2 = await CoreWebView2.CreateAsync();
        }

        public Task<string> ExecuteScriptAsync(string script)
        {
            return CoreWebView2.ExecuteScriptAsync(script);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && CoreWebView2 != null)
            {
                CoreWebView2.Close();
                CoreWebView2 = null;
            }
            base.Dispose(disposing);
        }
    }
}
