/*
 * Drives the Setup form of the SoulStar-Music-Setup assembly through choosing a folder,
 * installing, moving and failing. The constructor, which xUnit runs anew for each test, first
 * uninstalls the product with msiexec, so each test starts with nothing installed. Install types a
 * folder and clicks install, then waits until the form is idle unless a question is expected;
 * Ui.Answer replies to those questions.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

public class SetupTests : IDisposable
{
    /// <summary>
    /// Two fresh folder paths for each test, one to install into and one to move to.
    /// </summary>
    readonly string first = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()), second = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
    Form setup = null!;

    public SetupTests() => Process.Start("msiexec.exe", "/x {5D02DA55-BC4E-4E99-BC17-A14A1A112103}").WaitForExit();
    public void Dispose() => Ui.On(() => setup.Dispose());

    void Start() => setup = Ui.Start("Setup, SoulStar-Music-Setup");
    T Get<T>(string field) => Ui.On(() => setup.Get<T>(field));
    static bool Installed(string folder) => File.Exists(Path.Combine(folder, "VelraZoMusic.exe"));

    static string InstallDir()
    {
        // Reads the install folder the installer recorded in the current user's registry.
        using (var key = Registry.CurrentUser.OpenSubKey(@"Software\VelraZo Music\Desktop")) return (string)key.GetValue("InstallDir");
    }

    // Waits for the answer unless the setup asks first.
    void Install(string folder, bool asks = false)
    {
        Ui.On(() => setup.Get<TextBox>("folder").Text = folder);
        // BeginInvoke is used rather than Invoke because the click may open a modal question,
        // which would block Invoke until it is answered.
        setup.BeginInvoke(new Action(Get<Button>("install").PerformClick));
        if (!asks) Ui.Until(() => !setup.Get<bool>("working") && setup.Get<Button>("install").Enabled);
    }

    [Fact]
    public void StartsWithTheCoverAndTheDefaultFolder()
    {
        Start();
        Assert.NotNull(Ui.On(() => setup.Controls.OfType<PictureBox>().Single().Image));
        Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "VelraZo Music"), Get<TextBox>("folder").Text);
    }

    [Fact]
    public void BrowsesFromTheFolder()
    {
        Directory.CreateDirectory(second);
        Start();
        Ui.On(() => setup.Get<TextBox>("folder").Text = first);
        setup.BeginInvoke(new Action(Get<Button>("browse").PerformClick));
        Form dialog = null;
        // The folder dialog shows up as a form named DialogForm whose private owner field holds
        // the FolderBrowserDialog.
        Ui.Until(() => (dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "DialogForm")) != null);
        var browser = dialog.Get<FolderBrowserDialog>("owner");
        Assert.Equal(first, browser.SelectedPath);
        Ui.On(() => { browser.SelectedPath = second; dialog.DialogResult = DialogResult.OK; });
        Ui.Until(() => setup.Get<TextBox>("folder").Text == second);
    }

    [Fact]
    public void InstallsReinstallsAndFinishes()
    {
        Start();
        Install(first);
        Assert.Equal("Instalación completada en " + first, Get<Label>("status").Text);
        Assert.True(Installed(first));
        Assert.Equal(first, InstallDir());
        Assert.Equal("Finalizar", Get<Button>("install").Text);
        // Clicking Finalizar closes the form, and reopening it must then suggest the installed
        // folder.
        Ui.On(Get<Button>("install").PerformClick);
        Ui.Until(() => setup.IsDisposed);
        Start();
        Assert.Equal(first, Get<TextBox>("folder").Text);
        Install(first);
        Assert.Equal("Instalación completada en " + first, Get<Label>("status").Text);
    }

    [Fact]
    public void MovesOnlyWhenAskedTo()
    {
        Start();
        Install(first);
        Ui.On(setup.Close);
        Start();
        Install(second, asks: true);
        // Answering No must leave the first install in place, so the same install is started again
        // and this time accepted.
        Assert.StartsWith("¿Mover VelraZo Music a " + second + "?", Ui.Answer(DialogResult.No));
        Install(second, asks: true);
        Ui.Answer(DialogResult.Yes);
        // Install does not wait when a question is expected, so this waits for the move itself to
        // finish.
        Ui.Until(() => setup.Get<bool>("finished"));
        Assert.Equal(second, InstallDir());
        Assert.False(Installed(first));
        Assert.True(Installed(second));
    }

    [Fact]
    public void ShowsErrorsAndStaysUsable()
    {
        Start();
        // A bare name, the drive root and a path under an existing file (GetTempFileName creates
        // that file) each give their own status text.
        foreach (var (folder, error) in new[] { ("VelraZo", "Selecciona una ruta completa."), ("/", "Selecciona una carpeta dentro de la unidad."), (Path.GetTempFileName() + "/a", "Windows no pudo completar la instalación (67).") })
        {
            Install(folder);
            Assert.StartsWith(error, Get<Label>("status").Text);
            Assert.True(Get<TextBox>("folder").Enabled);
        }
    }
}
