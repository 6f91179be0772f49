// Stand-in for Microsoft.Web.WebView2 off Windows: the members Player.cs calls, on Debian's chromium via PuppeteerSharp.
using Microsoft.Web.WebView2.Core;
using PuppeteerSharp;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { DenyCors }

    public class CoreWebView2EnvironmentOptions
    {
        internal readonly string arguments;
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments) => arguments = additionalBrowserArguments;
    }

    public class CoreWebView2Environment
    {
        internal IBrowser browser = null!;

        public static async Task<CoreWebView2Environment> CreateAsync(string userDataFolder, CoreWebView2EnvironmentOptions options) => new()
        {
            browser = await Task.Run(() => Puppeteer.LaunchAsync(new LaunchOptions
            {
                Headless = false, DefaultViewport = null, UserDataDir = userDataFolder,
                ExecutablePath = (Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER") ?? "/usr/bin") + "/chromium",
                Args = (options.arguments + " " + Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS")).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries),
            }))
        };
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal string message = "";
        public string Source { get; internal set; } = "";
        /// <summary>
        /// This stub returns whatever string the page passed, and its script wraps every message in
        /// String(), so a non-string message never fails here as it does in WebView2.
        /// </summary>
        public string TryGetWebMessageAsString() => message;
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; } = "";
        public bool Handled { get; set; }
    }

    public class CoreWebView2
    {
        internal readonly IPage page;
        private readonly Control owner;
        private string? host, folder;

        internal CoreWebView2(Control owner, IPage page)
        {
            this.owner = owner;
            this.page = page;
            page.Request += (_, e) =>
            {
                var uri = new Uri(e.Request.Url);
                if (uri.Host != host) { e.Request.ContinueAsync(); return; }
                var file = folder + uri.AbsolutePath;
                e.Request.RespondAsync(File.Exists(file)
                    ? new ResponseData { BodyData = File.ReadAllBytes(file), ContentType = file.EndsWith(".html") ? "text/html" : null }
                    : new ResponseData { Status = System.Net.HttpStatusCode.NotFound });
            };
            page.FrameNavigated += (_, e) =>
            {
                if (e.Frame == page.MainFrame) owner.BeginInvoke(new Action(() => { Source = e.Frame.Url; SourceChanged?.Invoke(this, EventArgs.Empty); }));
            };
        }

        internal async Task Start()
        {
            await page.SetRequestInterceptionAsync(true);
            await page.ExposeFunctionAsync<string, bool>("webviewPostMessage", message =>
            {
                var args = new CoreWebView2WebMessageReceivedEventArgs { Source = page.Url, message = message };
                return owner.BeginInvoke(new Action(() => WebMessageReceived?.Invoke(this, args))) != null;
            });
            await page.ExposeFunctionAsync<string, bool>("webviewNewWindow", uri =>
            {
                var args = new CoreWebView2NewWindowRequestedEventArgs { Uri = uri };
                owner.Invoke(new Action(() => NewWindowRequested?.Invoke(this, args)));
                return args.Handled;
            });
            // New windows, from window.open or links, are asked for through NewWindowRequested first.
            await page.EvaluateExpressionOnNewDocumentAsync(@"(window.chrome ||= {}).webview = { postMessage: m => webviewPostMessage(String(m)) };
                const open = window.open;
                window.open = (url, ...rest) => { webviewNewWindow(new URL(url, location.href).href).then(handled => handled || open(url, ...rest)); };
                addEventListener('click', e => {
                    const link = e.target.closest?.('a[target=_blank]');
                    if (link) { e.preventDefault(); window.open(link.href); }
                }, true);");
        }

        public string Source { get; private set; } = "about:blank";
        public event EventHandler? SourceChanged;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;

        public void Navigate(string uri) => page.GoToAsync(uri);

        /// <summary>
        /// This stub ignores accessKind and serves the mapped files to any request for that host,
        /// whereas WebView2 uses it to decide which origins may fetch them.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) => (host, folder) = (hostName, folderPath);

        public void OpenDefaultDownloadDialog() => page.Browser.NewPageAsync().ContinueWith(t => t.Result.GoToAsync("chrome://downloads/"));
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; } = null!;
        public bool CanGoBack => Task.Run(() => CoreWebView2.page.Client.SendAsync("Page.getNavigationHistory")).Result!.Value.GetProperty("currentIndex").GetInt32() > 0;
        public void GoBack() => CoreWebView2.page.GoBackAsync();
        public void Reload() => CoreWebView2.page.ReloadAsync();

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            var core = new CoreWebView2(this, (await environment.browser.PagesAsync())[0]);
            await Task.Run(core.Start);
            CoreWebView2 = core;
            SizeChanged += (_, _) => Place();
            FindForm().Move += (_, _) => Place();
            Place();
        }

        // Keeps chromium's window over the control's area on screen.
        private int? window;
        private async void Place()
        {
            var (bounds, client) = (Parent.RectangleToScreen(Bounds), CoreWebView2.page.Client);
            window ??= (await client.SendAsync("Browser.getWindowForTarget"))!.Value.GetProperty("windowId").GetInt32();
            await client.SendAsync("Browser.setWindowBounds", new { windowId = window, bounds = new { left = bounds.X, top = bounds.Y, width = bounds.Width, height = bounds.Height } });
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && CoreWebView2 != null) Task.Run(() => CoreWebView2.page.Browser.CloseAsync()).Wait(5000);
            base.Dispose(disposing);
        }
    }
}
