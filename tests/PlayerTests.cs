using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using PuppeteerSharp;
using Xunit;

public class PlayerTests : IDisposable
{
    const string Cover = "https://welcome.soulstar.test/index.html", Home = "https://player-site.example/";
    static readonly string opened = Path.GetTempFileName();
    Form player = null!;
    WebView2 web = null!;

    // The system's browser is a recorder of the addresses it is asked to open.
    static PlayerTests()
    {
        File.WriteAllText(opened + ".sh", "#!/bin/sh\necho \"$1\" >> " + opened + "\n");
        Process.Start("chmod", "+x " + opened + ".sh").WaitForExit();
        Environment.SetEnvironmentVariable("BROWSER", opened + ".sh");
        Environment.SetEnvironmentVariable("XDG_DATA_DIRS", opened);
    }

    void Start(string culture = "es")
    {
        Thread.CurrentThread.CurrentUICulture = new CultureInfo(culture);
        player = Ui.Start("Player, VelraZoMusic");
        web = player.Get<WebView2>("web");
        Ui.Until(() => web.CoreWebView2?.Source == Cover);
    }

    string Run(string script) => web.CoreWebView2.ExecuteScriptAsync(script).Result;
    bool Toolbar() => player.Get<ToolStrip>("bar").Visible;
    void Click(string item) => Ui.On(() => player.Get<ToolStrip>("bar").Items.Cast<ToolStripItem>().First(i => i.Text.StartsWith(item)).PerformClick());
    void Enter()
    {
        Run("document.querySelector('button').click()");
        Ui.Until(() => web.CoreWebView2.Source == Home && Toolbar());
    }
    public void Dispose() => Ui.On(() => player?.Close());

    [Fact]
    public void StartsOnTheWelcomePageWithItsProfileAndAutoplay()
    {
        Start();
        Assert.False(Ui.On(Toolbar));
        var profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SoulStar Music", "Profile");
        Assert.Contains(Directory.GetDirectories("/proc").Select(d => File.Exists(d + "/cmdline") ? File.ReadAllText(d + "/cmdline") : ""),
            line => line.Contains("--user-data-dir=" + profile) && line.Contains("--autoplay-policy=no-user-gesture-required"));
    }

    [Fact]
    public void EntersTheSite() { Start(); Enter(); }

    [Fact]
    public void IgnoresOtherMessagesAndOtherPages()
    {
        Start();
        Run("chrome.webview.postMessage('hola')");
        Ui.On(() => web.CoreWebView2.Navigate(Home + "page.html"));
        Ui.Until(() => web.CoreWebView2.Source == Home + "page.html");
        Run("chrome.webview.postMessage('enter')");
        Thread.Sleep(2000);
        Assert.Equal(Home + "page.html", Ui.On(() => web.CoreWebView2.Source));
    }

    [Fact]
    public void ToolbarGoesBackReloadsReturnsAndShowsDownloads()
    {
        Start();
        Enter();
        Click("Portada");
        Ui.Until(() => web.CoreWebView2.Source == Cover && !Toolbar());
        Click("‹");
        Ui.Until(() => web.CoreWebView2.Source == Home && Toolbar());
        Run("window.mark = 1");
        Click("↻");
        Thread.Sleep(2000);
        Assert.Equal("\"undefined\"", Run("typeof mark"));
        Click("Descargas");
        Ui.Wait(() => web.CoreWebView2.Get<IPage>("page").Browser.PagesAsync().Result.Any(p => p.Url == "chrome://downloads/"));
    }

    [Fact]
    public void OpensTheSitesWindowsInsideAndOthersInTheBrowser()
    {
        Start();
        Enter();
        Run("document.getElementById('other').click()");
        Ui.Wait(() => File.ReadAllText(opened).Contains("https://example.org/"));
        Run("document.getElementById('page').click()");
        Ui.Until(() => web.CoreWebView2.Source == Home + "page.html");
        Run("window.open('about:blank')");
        Ui.Wait(() => web.CoreWebView2.Get<IPage>("page").Browser.PagesAsync().Result.Length == 2);
    }

    [Fact]
    public void OffersANewerVersionsSetup()
    {
        Start();
        Ui.Until(() => player.Get<ToolStripItem>("updates").Text == "Actualizar a 1.1.0");
        Click("Actualizar");
        Ui.Wait(() => File.ReadAllText(opened).Contains(Home + "windows/SoulStar-Music-Setup.exe"));
    }

    [Theory]
    [InlineData("1.0", "es", "Tienes la versión más reciente.")]
    [InlineData("1.0", "ca", "Tens la versió més recent.")]
    [InlineData("uno", "es", "No se ha podido comprobar la versión.")]
    public void AnswersTheUpdateCheck(string version, string culture, string answer)
    {
        var file = Path.Combine(Environment.GetEnvironmentVariable("SITE"), "windows", "version.txt");
        File.WriteAllText(file, version);
        try
        {
            Start(culture);
            Click("Buscar");
            Assert.Equal(answer, Ui.Answer());
        }
        finally { File.WriteAllText(file, "1.1.0"); }
    }

    [Fact]
    public void ClosesWithoutABrowser()
    {
        Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", Path.GetTempPath());
        try
        {
            player = Ui.Start("Player, VelraZoMusic");
Assert.StartsWith("No se pudo iniciar SoulStar Music", Ui.Answer());
            Ui.Until(() => player.IsDisposed);
        }
        finally { Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", null); }
    }
}
