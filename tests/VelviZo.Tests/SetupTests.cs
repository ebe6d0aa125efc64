/*
 * Drives the setup window and Windows registration. A WindowHost creates a SetupWindow for a
 * fixture installation, a trust, a keys file, and the manifest and package of one sequence. Tests
 * set the folder box, invoke the window's Install method, and read control texts back. Other tests
 * cover the shortcuts, uninstall registry entry and launcher copies that WindowsRegistration
 * writes, starting the client through the program's Main entry point, and the WebView2 runtime
 * check.
 */
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using VelviZo.Distribution;
using VelviZo.Setup;

namespace VelviZo.Tests;

public class SetupTests
{
    /// <summary>
    /// A null root selects the fixture's default root; update puts the window in update mode;
    /// checkpoint is handed to the installation, which calls it with each InstallStep it reaches.
    /// </summary>
    static WindowHost Window(Fixture f, long sequence, string? root = null, bool update = false, Action<InstallStep>? checkpoint = null) =>
        new(() => new SetupWindow(f.Installation(root, checkpoint), f.Trust(), f.KeysFile, f.Manifest(sequence), f.Package(sequence), update));
    /// <summary>
    /// Every control access in these tests goes through host.Ui, including this change to the
    /// folder box.
    /// </summary>
    static void SetFolder(WindowHost host, string folder) => host.Ui(() => host.Control<TextBox>("folder").Text = folder);
    /// <summary>
    /// This is the path of update-cleanup-v1.done in the active data folder; tests wait for it to
    /// appear after a client has been started.
    /// </summary>
    static string Marker(Fixture f, string? root = null) => Path.Combine(f.Data(f.Installation(root).ReadState()!, root), "update-cleanup-v1.done");

    [Fact]
    public async Task WindowInstallsAGivenReleaseIntoAnEmptyFolderOnly()
    {
        using var f = new Fixture();
        var release = f.Publish(1, ("Velvizo.exe", "client"));
        using var host = Window(f, 1);
        Assert.Equal("Установить VelviZo", host.Text("primary"));
        var occupied = Directory.CreateDirectory(Path.Combine(f.Folder, "occupied")).FullName;
        File.WriteAllText(Path.Combine(occupied, "notes.txt"), "mine");
        // A folder that already holds someone else's file is refused with a status message, and
        // nothing is installed.
        SetFolder(host, occupied);
        await host.Call("Install");
        Assert.Equal("Выберите пустую отдельную папку для VelviZo.", host.Text("status"));
        SetFolder(host, f.Root);
        await host.Call("Install");
        Assert.Equal(release.Id, f.Installation().ReadState()!.Active.ReleaseId);
        Assert.Equal("VelviZo установлен", host.Text("phase"));
        Assert.Equal("Запустить VelviZo", host.Text("primary"));
    }

    [Fact]
    public async Task WindowUpdatesAnInstalledRootAndMovesItWithItsSettings()
    {
        using var f = new Fixture();
        var state = await f.Install(f.Publish(1, ("Velvizo.exe", "client 1")));
        File.WriteAllText(Path.Combine(f.Data(state), "panel.json"), "{\"theme\":1}");
        var second = f.Publish(2, ("Velvizo.exe", "client 2"));
        using (var host = Window(f, 2))
        {
            Assert.Equal("Настройка VelviZo", host.Text("heading"));
            Assert.Equal("Обновить / восстановить", host.Text("primary"));
            // The installed root given with a trailing separator is still recognised, so this
            // updates in place rather than moving.
            SetFolder(host, f.Root + Path.DirectorySeparatorChar);
            await host.Call("Install");
        }
        Assert.Equal(second.Id, f.Installation().ReadState()!.Active.ReleaseId);
        var moved = Path.Combine(f.Folder, "moved");
        using (var host = Window(f, 2))
        {
            // A target folder inside the existing installation is refused with the status text
            // checked on the next line.
            SetFolder(host, Path.Combine(f.Root, "inner"));
            await host.Call("Install");
            Assert.Equal("Новая папка не должна находиться внутри прежней установки или содержать её.", host.Text("status"));
            SetFolder(host, moved);
            // Choosing an unrelated folder moves the installation there, carrying the active
            // release and panel.json with it.
            await host.Call("Install");
        }
        var movedState = f.Installation(moved).ReadState()!;
        Assert.Equal(second.Id, movedState.Active.ReleaseId);
        Assert.Equal("{\"theme\":1}", File.ReadAllText(Path.Combine(f.Data(movedState, moved), "panel.json")));
    }

    [Fact]
    public async Task UpdateAndLaunchInstallsAndStartsTheNewClient()
    {
        using var f = new Fixture();
        // These tests use PublishClient rather than Publish because the installed client is
        // actually started.
        await f.Install(f.PublishClient(1));
        var second = f.PublishClient(2);
        using var host = Window(f, 2, update: true);
        await host.Call("Install");
        // In update mode a finished install closes the window, so the test waits for it to be
        // disposed instead of reading its texts.
        await Fixture.Eventually(() => host.Window.IsDisposed);
        Assert.Equal(second.Id, f.Installation().ReadState()!.Active.ReleaseId);
        await Fixture.Eventually(() => File.Exists(Marker(f)));
    }

    [Fact]
    public async Task CancelDuringAnUpdateKeepsThePreviousVersion()
    {
        using var f = new Fixture();
        var state = await f.Install(f.Publish(1, ("Velvizo.exe", "client 1")));
        f.Publish(2, ("Velvizo.exe", "client 2"));
        WindowHost? host = null;
        using (host = Window(f, 2, update: true, checkpoint: step =>
        {
            // The cancel button is clicked at the FilesVerified checkpoint, which is after files
            // are checked but before the update takes effect, so the old state must still hold on
            // the last line.
            if (step == InstallStep.FilesVerified) host!.Ui(() => { host.Control<Button>("cancel").PerformClick(); return 0; });
        }))
        {
            await host.Call("Install");
            Assert.Equal("Обновление остановлено.", host.Text("status"));
            Assert.Equal("Обновление прервано", host.Text("phase"));
        }
        Assert.Equal(state, f.Installation().ReadState());
    }

    [Fact]
    public async Task RegistrationWritesShortcutsUninstallEntryAndLauncherAndRemoveUndoesThem()
    {
        using var f = new Fixture();
        // Shortcuts are written under this folder; the tests read them from its desktop and menu
        // subfolders.
        var registration = new WindowsRegistration(f.Folder);
        var installation = f.Installation();
        VerifiedRelease[] releases = [f.Publish(1, ("Velvizo.exe", "client 1"), ("VelviZo.Setup.exe", "setup 1")),
            f.Publish(2, ("Velvizo.exe", "client 2"), ("VelviZo.Setup.exe", "setup 2")), f.Publish(3, ("Velvizo.exe", "client 3"), ("VelviZo.Setup.exe", "setup 3"))];
        // Launcher copies are stored in a folder named after the SHA-256 of the release's setup
        // exe.
        string Setup(VerifiedRelease release) => release.Manifest.Files.Single(file => file.Path == "VelviZo.Setup.exe").Sha256;
        SetupRegistration Register(VerifiedRelease release, bool desktop = true) => registration.Register(installation, release, new(desktop, true),
            Path.Combine(f.AppFolder(release.Id), "VelviZo.Setup.exe"), null, Setup(release));
        var desktopLink = Path.Combine(Directory.CreateDirectory(Path.Combine(f.Folder, "desktop")).FullName, "VelviZo.lnk");
        WindowsShortcut.Save(desktopLink, "/opt/other/VelviZo.Setup.exe", "", "/opt/other");
        await f.Install(releases[0]);
        // An existing VelviZo.lnk that points at another setup makes Register throw IOException
        // instead of overwriting it.
        Assert.Throws<IOException>(() => Register(releases[0]));
        File.Delete(desktopLink);
        var registered = Register(releases[0]);
        var launcher = Path.Combine(f.Root, "launchers", Setup(releases[0]), "VelviZo.Setup.exe");
        // The registration records the sequence, root, launcher path, version "1.1" and the two
        // shortcut options.
        Assert.Equal(new SetupRegistration(1, f.Root, launcher, "1.1", true, true), registered);
        Assert.Equal("setup 1", File.ReadAllText(launcher));
        foreach (var link in new[] { desktopLink, Path.Combine(f.Folder, "menu", "VelviZo.lnk") })
        {
            // Both shortcuts target the launcher copy and pass --launch with the quoted root.
            Assert.Equal((launcher, $"--launch --root \"{f.Root}\""), WindowsShortcut.Read(link));
            Assert.Contains("appid=" + WindowsRegistration.AppId, File.ReadAllText(link));
        }
        using (var key = Registry.CurrentUser.OpenSubKey(registration.RegistryPath)!)
        {
            Assert.Equal($"\"{launcher}\" --uninstall --root \"{f.Root}\"", key.GetValue("UninstallString"));
            Assert.Equal($"\"{launcher}\" --root \"{f.Root}\"", key.GetValue("ModifyPath"));
            Assert.Equal("1.1", key.GetValue("DisplayVersion"));
        }
        Assert.Equal(f.Root, registration.FindInstalledRoot(f.Trust()));
        await f.Install(releases[1]);
        // Once release 2 is installed, registering release 1 is refused.
        Assert.Throws<IOException>(() => Register(releases[0]));
        // Registering without a desktop shortcut deletes the existing one, and Options reads that
        // choice back from the root.
        Register(releases[1], desktop: false);
        Assert.False(File.Exists(desktopLink));
        Assert.Equal(new ShortcutOptions(false, true), WindowsRegistration.Options(f.Root));
        await f.Install(releases[2]);
        Register(releases[2]);
        // After release 3, only the launcher folders of releases 2 and 3 remain; the copy for
        // release 1 has been removed.
        Assert.Equal(new[] { Setup(releases[1]), Setup(releases[2]) }.OrderBy(s => s),
            Directory.EnumerateDirectories(Path.Combine(f.Root, "launchers")).Select(Path.GetFileName).OrderBy(s => s));
        installation.Uninstall();
        // Remove after Uninstall deletes the shortcuts, the registry key and setup.json, so the
        // root can no longer be found.
        registration.Remove(f.Root);
        Assert.Empty(Directory.EnumerateFileSystemEntries(f.Folder, "VelviZo.lnk", SearchOption.AllDirectories));
        Assert.Null(Registry.CurrentUser.OpenSubKey(registration.RegistryPath));
        Assert.False(File.Exists(Path.Combine(f.Root, "setup.json")));
        Assert.Null(registration.FindInstalledRoot(f.Trust()));
    }

    [Fact]
    public async Task ShortcutLaunchStartsTheVerifiedClient()
    {
        using var f = new Fixture();
        var release = f.PublishClient(1);
        await f.Install(release);
        var registration = new WindowsRegistration(f.Folder);
        registration.Register(f.Installation(), release, new(true, false), Path.Combine(f.AppFolder(release.Id), "VelviZo.Setup.exe"), f.KeysFile);
        // The shortcut arguments are split into quoted groups or runs of non-space characters,
        // with the quotes removed.
        var arguments = Regex.Matches(WindowsShortcut.Read(Path.Combine(f.Folder, "desktop", "VelviZo.lnk")).Arguments, "\"([^\"]*)\"|(\\S+)")
            .Cast<Match>().Select(match => match.Groups[1].Success ? match.Groups[1].Value : match.Value).ToArray();
        // Passing a keys file to Register adds --private-trust to the shortcut arguments.
        Assert.Equal(["--launch", "--root", f.Root, "--private-trust"], arguments.Take(4));
        Environment.SetEnvironmentVariable(ReleaseInstallation.SkipStartupUpdateEnvironmentVariable, "1");
        // Program.Main is non-public and static, so it is called through reflection; the
        // environment variable is set only around this call and cleared in finally.
        try { Assert.Equal(0, typeof(SetupWindow).Assembly.GetType("VelviZo.Setup.Program")!.GetMethod("Main", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.Invoke(null, [arguments])); }
        finally { Environment.SetEnvironmentVariable(ReleaseInstallation.SkipStartupUpdateEnvironmentVariable, null); }
        await Fixture.Eventually(() => File.Exists(Marker(f)));
        registration.Remove(f.Root);
    }

    [Fact]
    public async Task WebView2ButtonShowsWhenTheRuntimeIsMissingAndInstallWaitsForIt()
    {
        // Setting VELVIZO_WEBVIEW2 to "absent" tells the test to expect the missing-runtime path
        // instead of a completed install.
        var present = Environment.GetEnvironmentVariable("VELVIZO_WEBVIEW2") != "absent";
        using var f = new Fixture();
        f.Publish(1, ("Velvizo.exe", "client"));
        using var host = Window(f, 1);
        Assert.Equal(!present, host.Ui(() => host.Control<Button>("webview").Visible));
        await host.Call("Install");
        Assert.Equal(present, f.Installation().ReadState() is not null);
        if (!present) Assert.EndsWith("Нужен Microsoft Edge WebView2. Нажмите «Установить WebView2», затем повторите установку.", host.Text("status"));
    }
}
