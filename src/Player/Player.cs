/*
 * A WinForms window hosts a WebView2 browser that opens on a local cover page and moves to the
 * remote site when that page posts "enter". A toolbar offers back, reload, downloads, cover and
 * update actions, and it is hidden while the cover is shown. The Shown handler does the setup in
 * order: it builds the WebView2 environment, wires the event handlers, navigates to the cover,
 * then runs a silent update check. That check stores any newer version, so a later click on the
 * update button opens the installer instead of checking again.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Net.Http;
using System.Reflection;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Forms;

internal class Player : Form
{
    /// <summary>
    /// The cover URL must stay in step with the virtual host mapped in the Shown handler, because
    /// the message and toolbar handlers compare against this exact string.
    /// </summary>
    private const string Home = "https://player-site.example/";
    private const string Cover = "https://welcome.soulstar.test/index.html";
    private readonly WebView2 web = new() { Dock = DockStyle.Fill };
    private readonly ToolStrip bar = new() { GripStyle = ToolStripGripStyle.Hidden, Visible = false };
    private readonly ToolStripItem updates;
    /// <summary>
    /// Only "ca" selects Catalan text, and every other language gets Spanish.
    /// </summary>
    private readonly string language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
    /// <summary>
    /// This stays null until a newer version is found.
    /// </summary>
    private Version? availableVersion;

    private async Task CheckUpdate(bool interactive)
    {
        var catalan = language == "ca";
        try
        {
            using var client = new HttpClient();
            client.Timeout = TimeSpan.FromSeconds(8);
            // A timeout, a network error or text that Version.Parse rejects all fall through to
            // the catch block.
            var available = Version.Parse((await client.GetStringAsync(Home + "windows/version.txt")).Trim());
            // When the remote file has three parts, the missing revision counts as -1, so "1.2.0"
            // is not greater than an assembly version of 1.2.0.0.
            if (available > Assembly.GetExecutingAssembly().GetName().Version)
            {
                availableVersion = available;
                updates.Text = catalan ? "Actualitzar a " + available : "Actualizar a " + available;
                if (interactive) OpenInstaller();
            }
            else if (interactive) MessageBox.Show(catalan ? "Tens la versió més recent." : "Tienes la versión más reciente.", Text);
        }
        catch (Exception)
        {
            // The silent startup check swallows failures.
            if (interactive) MessageBox.Show(catalan ? "No s’ha pogut comprovar la versió." : "No se ha podido comprobar la versión.", Text);
        }
    }

    private void OpenInstaller()
    {
        Open(Home + "windows/SoulStar-Music-Setup.exe");
    }

    // Mono can't shell-execute a URL: off Windows, xdg-open opens it.
    private static void Open(string url) => Process.Start(Environment.OSVersion.Platform == PlatformID.Unix
        ? new ProcessStartInfo("xdg-open", url) : new ProcessStartInfo(url) { UseShellExecute = true });

    /// <summary>
    /// WinForms and WebView2 need a single-threaded apartment.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.Run(new Player());
    }

    private Player()
    {
        Text = "SoulStar Music";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath)!;
        Width = 1060; Height = 820;
        StartPosition = FormStartPosition.CenterScreen;
        // Adding the bar after the fill-docked view lets the bar take its top strip before the
        // view fills the rest.
        Controls.Add(web); Controls.Add(bar);
        bar.Items.Add("‹", null, (_, _) => { if (web.CanGoBack) web.GoBack(); });
        bar.Items.Add("↻", null, (_, _) => web.Reload());
        // CoreWebView2 is null until setup finishes, and the bar only becomes visible after that.
        bar.Items.Add("Descargas", null, (_, _) => web.CoreWebView2.OpenDefaultDownloadDialog());
        bar.Items.Add("Portada", null, (_, _) => web.CoreWebView2.Navigate(Cover));
        updates = bar.Items.Add("Buscar actualizaciones", null, async (_, _) =>
        {
            if (availableVersion != null)
            {
                OpenInstaller();
                return;
            }
            await CheckUpdate(true);
        });
        Shown += async (_, _) =>
        {
            try
            {
                var profile = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SoulStar Music", "Profile");
                // This flag lets pages start audio without a user gesture.
                var options = new CoreWebView2EnvironmentOptions("--autoplay-policy=no-user-gesture-required");
                var environment = await CoreWebView2Environment.CreateAsync(userDataFolder: profile, options: options);
                await web.EnsureCoreWebView2Async(environment);
                CoreWebView2 core = web.CoreWebView2;
                core.SetVirtualHostNameToFolderMapping(
                    "welcome.soulstar.test",
                    System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cover"),
                    CoreWebView2HostResourceAccessKind.DenyCors);
                core.WebMessageReceived += (_, msg) =>
                {
                    // Both checks are needed, so an "enter" message from any page but the cover is
                    // ignored.
                    if (msg.Source == Cover && msg.TryGetWebMessageAsString() == "enter") core.Navigate(Home);
                };
                core.SourceChanged += (_, _) => bar.Visible = core.Source != Cover;
                core.NewWindowRequested += (_, args) =>
                {
                    // Popups that are not https or don't parse stay unhandled and get WebView2's
                    // default behaviour. Links on the site's host load in this view, and other
                    // hosts open externally.
                    if (Uri.TryCreate(args.Uri, UriKind.Absolute, out var uri) && uri.Scheme == "https")
                    {
                        args.Handled = true;
                        if (uri.Host == new Uri(Home).Host) core.Navigate(uri.AbsoluteUri);
                        else Open(uri.AbsoluteUri);
                    }
                };
                core.Navigate(Cover);
                await CheckUpdate(false);
            }
            catch (Exception ex)
            {
                // Closing the only form ends Application.Run, which exits the program.
                MessageBox.Show("No se pudo iniciar SoulStar Music. Comprueba que Microsoft Edge WebView2 Runtime está instalado.\n\n" + ex.Message, Text);
                Close();
            }
        };
    }
}
