/*
 * A Windows Forms installer window that pulls an MSI package embedded in its own executable into a
 * fresh temp folder and runs msiexec silently to install it into a folder the user picks.
 * Depending on the installed state and the folder last recorded in the registry, it does one of
 * three things: a plain install, an in-place reinstall, or a move. A move uninstalls the product
 * and installs it at the new path, and reinstalls at the old path if that fails. Success counts
 * only when the registry reports the chosen folder and the program's executable exists there.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// Product code passed both to MsiQueryProductState and to msiexec /x when removing the product for
/// a move.
/// </summary>
static class SetupProduct { public const string Id = "{5D02DA55-BC4E-4E99-BC17-A14A1A112103}"; }

class Setup : Form
{
    static readonly Color Gold = Color.FromArgb(245, 207, 137);
    /// <summary>
    /// Only this MsiQueryProductState result counts as installed; any other state takes the
    /// fresh-install path.
    /// </summary>
    const int InstallStateDefault = 5;
    [DllImport("msi.dll", CharSet = CharSet.Unicode)] static extern int MsiQueryProductState(string product);
    readonly TextBox folder = new TextBox();
    readonly Button browse = new Button(), install = new Button();
    readonly Label status = new Label();
    bool working, finished;

    [STAThread] static void Main()
    {
        Application.EnableVisualStyles();
        Application.Run(new Setup());
    }
    /// <summary>
    /// The rounded path is built from the width for both axes, so it fits a square cover. Arc boxes
    /// are r wide, so corners have radius r/2. Example: s = 240 gives r = 28.8, d = 236 and a
    /// 1-pixel outer border.
    /// </summary>
    static Bitmap FramedCover(Image cover)
    {
        var result = new Bitmap(cover.Width, cover.Height);
        int s = cover.Width;
        float inset = 2, r = s * 0.12F, d = s - 2 * inset;
        using (var graphics = Graphics.FromImage(result))
        using (var path = new GraphicsPath())
        using (var border = new Pen(Gold, s / 240F))
        {
            path.AddArc(inset, inset, r, r, 180, 90);
            path.AddArc(inset + d - r, inset, r, r, 270, 90);
            path.AddArc(inset + d - r, inset + d - r, r, r, 0, 90);
            path.AddArc(inset, inset + d - r, r, r, 90, 90);
            path.CloseFigure();
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // Clipping to the path before drawing crops the image to the rounded shape; the border
            // is stroked after ResetClip so it isn't cut.
            graphics.SetClip(path);
            graphics.DrawImageUnscaled(cover, 0, 0);
            graphics.ResetClip();
            graphics.DrawPath(border, path);
            using (var frame = new Matrix())
            {
                frame.Translate(4, 4);
                frame.Scale((s - 8) / (float)s, (s - 8) / (float)s);
                path.Transform(frame);
                border.Width = 1;
                graphics.DrawPath(border, path);
            }
        }
        return result;
    }
    Setup()
    {
        Text = "VelraZo Music";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        Font = new Font("Segoe UI", 10F);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(804, 360);
        BackColor = Color.FromArgb(19, 22, 42);
        ForeColor = Color.WhiteSmoke;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;

        var picture = new PictureBox { Bounds = new Rectangle(12, 17, 326, 326), SizeMode = PictureBoxSizeMode.Zoom };
        using (var source = Assembly.GetExecutingAssembly().GetManifestResourceStream("cover.jpg"))
        using (var cover = Image.FromStream(source)) picture.Image = FramedCover(cover);
        Controls.Add(picture);
        Controls.Add(new Label { Text = "VelraZo Music", Font = new Font("Georgia", 24F), ForeColor = Gold, Bounds = new Rectangle(375, 35, 410, 52) });

        Controls.Add(new Label { Text = "Carpeta de instalación", Bounds = new Rectangle(378, 113, 390, 25) });
        folder.SetBounds(378, 144, 295, 30);
        // The folder recorded by a previous install is shown first; without one the default is
        // under the user's local application data Programs folder.
        folder.Text = InstallDir() ??
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "VelraZo Music");
        Controls.Add(folder);
        browse.SetBounds(680, 141, 96, 33); browse.Text = "Examinar…";
        browse.Click += (s, e) =>
        {
            using (var dialog = new FolderBrowserDialog { SelectedPath = folder.Text, Description = "Elige la carpeta de VelraZo Music" })
            if (dialog.ShowDialog(this) == DialogResult.OK) folder.Text = dialog.SelectedPath;
        };
        Controls.Add(browse);
        status.SetBounds(378, 191, 397, 66);
        Controls.Add(status);
        install.SetBounds(378, 274, 201, 44);
        install.FlatStyle = browse.FlatStyle = FlatStyle.Flat;
        install.Font = browse.Font = new Font("Georgia", 10F, FontStyle.Bold);
        install.BackColor = browse.BackColor = Color.FromArgb(48, 42, 66);
        install.FlatAppearance.BorderColor = browse.FlatAppearance.BorderColor = Gold;
        install.ForeColor = browse.ForeColor = Color.FromArgb(255, 241, 215);
        install.Text = "Instalar"; install.Click += async (s, e) =>
        {
            // After a successful install the button reads Finalizar, and a second click just
            // closes the window.
            if (finished) { Close(); return; }
            await Install();
        };
        Controls.Add(install);
        AcceptButton = install;
        // Closing is refused while msiexec runs, since the await would otherwise resume on a
        // disposed form.
        FormClosing += (s, e) => { if (working) e.Cancel = true; };
    }
    // A key left open keeps its values on Mono, which would miss what msiexec writes.
    static string InstallDir()
    {
        // Returns null when the key or value is missing or not a string.
        using (var key = Registry.CurrentUser.OpenSubKey(@"Software\VelraZo Music\Desktop")) return key?.GetValue("InstallDir") as string;
    }
    static int RunMsi(string arguments)
    {
        // /qn runs with no msiexec UI and /norestart leaves any reboot to the user. The call
        // blocks until exit, so it is only used inside Task.Run.
        var info = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "msiexec.exe"), arguments + " /qn /norestart")
        { UseShellExecute = false };
        using (var process = Process.Start(info)) { process.WaitForExit(); return process.ExitCode; }
    }
    async Task Install()
    {
        // A GUID-named temp folder keeps concurrent or leftover runs from colliding on the package
        // file.
        string temporary = Path.Combine(Path.GetTempPath(), "VelraZo-" + Guid.NewGuid()),
            package = Path.Combine(temporary, "VelraZo-Music-x64.msi");
        try
        {
            string target = folder.Text.Trim();
            // Quotes are rejected because the path is wrapped in quotes inside the msiexec
            // argument string.
            if (!Path.IsPathRooted(target) || target.Contains("\"") || target.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
                throw new IOException("Selecciona una ruta completa.");
            // Trimming the trailing separator makes a drive root like D:\ become D:, which the
            // length check rejects; D:\Apps\ becomes D:\Apps.
            target = Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar);
            if (target.Length <= 2) throw new IOException("Selecciona una carpeta dentro de la unidad.");
            string previous = InstallDir();
            // A move needs an installed product, a recorded folder and a different target,
            // compared case-insensitively and ignoring a trailing separator.
            bool installed = MsiQueryProductState(SetupProduct.Id) == InstallStateDefault,
                move = installed && !string.IsNullOrEmpty(previous) &&
                    !string.Equals(target, previous.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
            if (move && MessageBox.Show(this, "¿Mover VelraZo Music a " + target + "? Se conservará tu perfil.",
                "VelraZo Music", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            // The temp folder is made only after the user confirms, so declining the move writes
            // nothing.
            Directory.CreateDirectory(temporary);
            working = true; install.Enabled = folder.Enabled = browse.Enabled = false; status.Text = "Instalando VelraZo Music…";
            int result = await Task.Run(() =>
            {
                using (var source = Assembly.GetExecutingAssembly().GetManifestResourceStream("setup.msi"))
                using (var output = File.Create(package)) source.CopyTo(output);
                string arguments = "/i \"" + package + "\" INSTALLDIR=\"" + target + "\"";
                if (move)
                {
                    // Creating the target and a throwaway delete-on-close file checks that the
                    // folder is writable before uninstalling. If this throws, the old install
                    // stays untouched.
                    Directory.CreateDirectory(target);
                    using (File.Create(Path.Combine(target, Guid.NewGuid() + ".tmp"), 1, FileOptions.DeleteOnClose)) { }
                    int remove = RunMsi("/x " + SetupProduct.Id);
                    // 3010 is the Windows Installer success-but-reboot-required code, so it is
                    // treated as success throughout.
                    if (remove != 0 && remove != 3010) return remove;
                }
                // An in-place reinstall forces every file and registry entry to be rewritten;
                // fresh installs and moves use a plain /i.
                int code = RunMsi(arguments + (installed && !move ? " REINSTALL=ALL REINSTALLMODE=vomus" : ""));
                if (move && code != 0 && code != 3010)
                {
                    // Reinstalls at the old folder after a failed move. If that fails too, the
                    // exception passes through the await into the catch below.
                    int restored = RunMsi("/i \"" + package + "\" INSTALLDIR=\"" + previous.TrimEnd(Path.DirectorySeparatorChar) + "\"");
                    if (restored != 0 && restored != 3010)
                        throw new IOException("No se pudo restaurar la instalación anterior. Tu perfil está conservado.");
                }
                return code;
            });
            if (result != 0 && result != 3010) throw new IOException("Windows no pudo completar la instalación (" + result +
                "). Comprueba los permisos de la carpeta y cierra VelraZo Music si está abierta.");
            string actual = InstallDir();
            // Windows may keep an existing product at its old location despite INSTALLDIR, so the
            // registry value and executable are checked rather than trusting the exit code.
            if (!string.Equals(target, (actual ?? "").TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase) ||
                !File.Exists(Path.Combine(target, "VelraZoMusic.exe")))
                throw new IOException("Windows conserva la instalación en " + actual + ". Para mover esta misma versión, desinstálala y vuelve a instalarla.");
            finished = true;
            status.Text = "Instalación completada en " + target + (result == 3010 ? ". Reinicia Windows para finalizar." : "");
            install.Text = "Finalizar";
        }
        catch (Exception exception) { status.Text = exception.Message; }
        finally
        {
            // The folder and Examinar stay disabled after success, while the install button is
            // re-enabled to act as Finalizar.
            working = false; install.Enabled = true; folder.Enabled = browse.Enabled = !finished;
            // Directory.Delete is non-recursive, so it succeeds only once the package file is
            // gone. Cleanup failures are ignored so they can't replace the status message.
            try { File.Delete(package); if (Directory.Exists(temporary)) Directory.Delete(temporary); }
            catch (IOException) { }
        }
    }
}
