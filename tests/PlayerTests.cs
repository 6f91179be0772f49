/*
 * Drives the Player form of the VelraZoMusic assembly from start to finish. Each test builds the
 * form on Ui's shared thread, reads its private fields by reflection and inspects chromium's page
 * through PuppeteerSharp. The static constructor turns the system browser into a folder maker, so
 * Opened can tell which addresses left the player. Start sets the UI culture and waits for the
 * welcome page, Enter gets past it, and Dispose closes the form on the UI thread.
 */
using System;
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
    /// <summary>
    /// Every test of the class shares this one temp folder, since the field is static.
    /// </summary>
    static readonly string opened = Path.GetTempPath() + Guid.NewGuid();
    Form player = null!;
    WebView2 web = null!;

    // The system's browser (xdg-open's BROWSER, with no desktop's default) makes a folder of each address it opens.
    static PlayerTests()
    {
        Environment.SetEnvironmentVariable("BROWSER", "mkdir -p " + opened + "/%s");
        Environment.SetEnvironmentVariable("XDG_DATA_DIRS", opened);
    }

    public void Dispose() => Ui.On(() => player?.Close());

    void Start(string culture = "es")
    {
        // The expected texts below ("Portada", "Actualizar", the update answers) depend on this
        // culture, and the default is Spanish.
        Thread.CurrentThread.CurrentUICulture = new CultureInfo(culture);
        player = Ui.Start("Player, VelraZoMusic");
        web = player.Get<WebView2>("web");
        // The ?. matters here, because CoreWebView2 stays null until the player finishes
        // EnsureCoreWebView2Async.
        Ui.Until(() => web.CoreWebView2?.Source == Cover);
    }

    IPage Page() => web.CoreWebView2.Get<IPage>("page");
    string Run(string script) => Page().EvaluateExpressionAsync<object>(script).Result?.ToString() ?? "";
    bool At(string source, bool toolbar) => web.CoreWebView2.Source == source && player.Get<ToolStrip>("bar").Visible == toolbar;
    /// <summary>
    /// Items are matched by prefix, so "‹" or "Descargas" finds its item; First throws when no item
    /// starts that way.
    /// </summary>
    void Click(string item) => Ui.On(() => player.Get<ToolStrip>("bar").Items.Cast<ToolStripItem>().First(i => i.Text.StartsWith(item)).PerformClick());
    bool Opened(string address) => Directory.Exists(opened + "/" + address);
    string[] Pages() => Page().Browser.PagesAsync().Result.Select(p => p.Url).ToArray();

    void Enter()
    {
        Run("document.querySelector('button').click()");
        Ui.Until(() => At(Home, true));
    }

    [Fact]
    public void StartsOnTheWelcomePageWithItsProfileAndAutoplay()
    {
        Start();
        Assert.True(Ui.On(() => At(Cover, false)));
        var profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SoulStar Music", "Profile");
        // Searches every process's command line for a chromium launched with the player's profile
        // folder and the autoplay flag.
        Assert.Contains(Directory.GetDirectories("/proc").Select(d => File.Exists(d + "/cmdline") ? File.ReadAllText(d + "/cmdline") : ""),
            line => line.Contains("--user-data-dir=" + profile) && line.Contains("--autoplay-policy=no-user-gesture-required"));
    }

    [Fact]
    public void EntersTheSite() { Start(); Enter(); }

    [Fact]
    public void ToolbarGoesBackReloadsReturnsAndShowsDownloads()
    {
        Start();
        Enter();
        Click("Portada");
        Ui.Until(() => At(Cover, false));
        Click("‹");
        Ui.Until(() => At(Home, true));
        Run("window.mark = 1");
        Click("↻");
        // After the reload, the global set above must be gone, which shows the page was loaded
        // anew.
        Thread.Sleep(2000);
        Assert.Equal("undefined", Run("typeof mark"));
        Click("Descargas");
        // This uses Wait rather than Until because Pages asks the browser, not the form's
        // controls.
        Ui.Wait(() => Pages().Contains("chrome://downloads/"));
    }

    [Fact]
    public void OpensTheSitesWindowsInsideAndOthersInTheBrowser()
    {
        Start();
        Enter();
        Run("document.getElementById('other').click()");
        Ui.Wait(() => Opened("https://example.org/"));
        Run("document.getElementById('page').click()");
        Ui.Until(() => At(Home + "page.html", true));
        // A window.open the player does not handle falls through to chromium's own open, which
        // adds a second page.
        Run("window.open('about:blank')");
        Ui.Wait(() => Pages().Length == 2);
    }

    [Fact]
    public void OffersANewerVersionsSetup()
    {
        Start();
        Ui.Until(() => player.Get<ToolStripItem>("updates").Text == "Actualizar a 1.1.0");
        Click("Actualizar");
        Ui.Wait(() => Opened(Home + "windows/SoulStar-Music-Setup.exe"));
    }

    [Theory]
    [InlineData("1.0", "ca", "Tens la versió més recent.")]
    [InlineData("uno", "es", "No se ha podido comprobar la versión.")]
    public void AnswersTheUpdateCheck(string version, string culture, string answer)
    {
        // SITE names the folder the test site is served from; the finally restores 1.1.0, which
        // OffersANewerVersionsSetup expects.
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
        // A folder with no chromium in it makes the launch fail; the variable is cleared as soon
        // as the message appears, so later tests launch normally.
        Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", Path.GetTempPath());
        player = Ui.Start("Player, VelraZoMusic");
        var message = Ui.Answer();
        Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", null);
        Assert.StartsWith("No se pudo iniciar SoulStar Music", message);
        Ui.Until(() => player.IsDisposed);
    }
}
