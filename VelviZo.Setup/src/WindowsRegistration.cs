/*
 * Registers an installed VelviZo release with the current Windows user and removes that
 * registration again. Register copies the running setup executable into a folder named by its
 * SHA-256 hash. It then points desktop and Start menu shortcuts at that copy, records the choices
 * in setup.json and writes an uninstall entry under HKCU, then prunes older launcher folders. A
 * test root swaps every location for folders under that root and a registry key derived from it.
 * WindowsShortcut reads and writes .lnk files through COM, and ownership checks let only shortcuts
 * aimed into a root's launchers folder be replaced or deleted.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using VelviZo.Distribution;

namespace VelviZo.Setup;

/// <summary>
/// Holds per-instance locations chosen once in the constructor, so one instance works against
/// either the real user profile or an isolated test root, never a mix.
/// </summary>
internal sealed class WindowsRegistration
{
    internal const string AppId = "VelviZo.Desktop";
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\VelviZo";
    readonly string registryPath;
    readonly string desktop;
    readonly string menu;
    readonly bool test;
    /// <summary>
    /// In test mode the registry key name is the uppercase hex SHA-256 of the full test root path,
    /// so separate test roots get separate keys and leave the real uninstall entry untouched.
    /// </summary>
    internal WindowsRegistration(string? testRoot = null)
    {
        test = testRoot != null;
        var rootId = test
            ? Convert.ToHexString(
                    SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(testRoot!))))
            : "";
        registryPath = test ? @"Software\VelviZo\InstallerTests\" + rootId : UninstallKey;
        desktop = test ? Path.Combine(testRoot!, "desktop") :
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        menu = test ? Path.Combine(testRoot!, "menu") :
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "VelviZo");
    }

    /// <summary>
    /// Returns the registered install location only when that folder still has readable
    /// installation state; a missing key, a non-string value, null state or an IOException all give
    /// null.
    /// </summary>
    internal string? FindInstalledRoot(ReleaseTrust trust)
    {
        using var key = Registry.CurrentUser.OpenSubKey(registryPath);
        if (key?.GetValue("InstallLocation") is not string value) return null;
        try
        {
            return new ReleaseInstallation(value, trust).ReadState() == null ? null : value;
        }
        catch(IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Falls back to both shortcuts enabled when setup.json is absent, deserializes to null or has
    /// a Format other than 1; the file is read with a 16 KiB limit.
    /// </summary>
    internal static ShortcutOptions Options(string root)
    {
        var path = Path.Combine(root, "setup.json");
        if(!File.Exists(path)) return new(true, true);
        var item = JsonSerializer.Deserialize<SetupRegistration>(
            ReleaseInstallation.ReadBounded(path, 16 * 1024));
        return item == null || item.Format != 1 ? new(true, true) :
            new(item.Desktop, item.StartMenu);
    }

    /// <summary>
    /// Requires an existing installation whose active release is the one passed in, and holds the
    /// registration lock for the whole method. A private trust file is accepted only in test mode,
    /// and expectedSha256, when given, must match the lowercase hex hash of the running executable.
    /// </summary>
    internal SetupRegistration Register(
        ReleaseInstallation installation,
        VerifiedRelease release,
        ShortcutOptions options,
        string self,
        string? privateTrust = null,
        string? expectedSha256 = null)
    {
        if(!test && privateTrust != null)
            throw new IOException("Проверочная установка не регистрируется в Windows.");
        var root = installation.Root;
        using var _ = installation.LockRegistration();
        var state = installation.ReadState() ??
            throw new IOException("Сначала установите VelviZo.");
        if(state.Active.ReleaseId != release.Id)
            throw new IOException("Версия изменилась. Откройте установщик снова.");
        self = Path.GetFullPath(self);
        ReleaseInstallation.NoLinks(self);
        using var source = new FileStream(
            self, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The lowercase hash names the launcher folder, so the same setup binary always maps to
        // the same folder and a second run reuses it.
        var sha256 = Convert.ToHexString(SHA256.HashData(source)).ToLowerInvariant();
        if(expectedSha256 != null && sha256 != expectedSha256)
            throw new IOException("Установщик не совпадает с подписанным пакетом.");
        var launchers = Path.Combine(root, "launchers", sha256);
        ReleaseInstallation.NoLinks(launchers);
        Directory.CreateDirectory(launchers);
        var copied = Path.Combine(launchers, "VelviZo.Setup.exe");
        ReleaseInstallation.NoLinks(copied);
        // A new copy is written from the already open source stream, rewound after hashing. An
        // existing copy must hash to the folder name, so a changed launcher stops registration
        // instead of being reused.
        if(!File.Exists(copied))
        {
            source.Position = 0;
            using var target = new FileStream(
                copied, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            source.CopyTo(target);
            target.Flush(true);
        }
        else using(var existing = File.OpenRead(copied))
            if(!string.Equals(
                    Convert.ToHexString(SHA256.HashData(existing)).ToLowerInvariant(),
                    sha256, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Файл запуска изменён.");
        var command = "--launch --root " + Quote(root);
        // The trust file is stored beside the launcher under a name made from its own content
        // hash; an existing file with different bytes is rejected.
        if(privateTrust != null)
        {
            var content = ReleaseInstallation.ReadBounded(privateTrust, 64 * 1024);
            var copiedTrust = Path.Combine(launchers,
                "private-keys-" +
                Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant() + ".json");
            ReleaseInstallation.NoLinks(copiedTrust);
            if(!File.Exists(copiedTrust))
                File.WriteAllBytes(copiedTrust, content);
            else if(!File.ReadAllBytes(copiedTrust).SequenceEqual(content))
                throw new IOException("Ключ проверки изменён.");
            command += " --private-trust " + Quote(copiedTrust);
        }
        // The currently registered root is read before shortcuts change, so a shortcut left by an
        // installation at a different root counts as ours and can be replaced or removed.
        using var currentKey = Registry.CurrentUser.OpenSubKey(registryPath);
        var previousRoot = currentKey?.GetValue("InstallLocation") as string;
        SetShortcut(Path.Combine(desktop, "VelviZo.lnk"), options.Desktop,
            copied, command, root, previousRoot);
        SetShortcut(Path.Combine(menu, "VelviZo.lnk"), options.StartMenu,
            copied, command, root, previousRoot);
        var registration = new SetupRegistration(
            1, root, copied, release.Manifest.Version, options.Desktop, options.StartMenu);
        // setup.json is written before the registry key, so Options can later read the same
        // shortcut choices back from the root.
        var path = Path.Combine(root, "setup.json");
        ReleaseInstallation.NoLinks(path);
        File.WriteAllBytes(path,
            JsonSerializer.SerializeToUtf8Bytes(registration));
        using var key = Registry.CurrentUser.CreateSubKey(registryPath, true)!;
        key.SetValue("DisplayName", "VelviZo");
        key.SetValue("DisplayVersion", release.Manifest.Version);
        key.SetValue("Publisher", "VelviZo");
        key.SetValue("InstallLocation", root);
        key.SetValue("DisplayIcon", Quote(copied) + ",0");
        key.SetValue("URLInfoAbout", "https://velvizo.example/");
        key.SetValue("UninstallString", Quote(copied) + " --uninstall --root " + Quote(root));
        key.SetValue("ModifyPath", Quote(copied) + " --root " + Quote(root));
        key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd",
            System.Globalization.CultureInfo.InvariantCulture));
        // Size is the manifest file bytes plus the installer length, rounded up to KiB and capped
        // at int.MaxValue; for example 1,500,000 plus 200,000 bytes gives (1,700,000 + 1023) /
        // 1024 = 1661.
        key.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue,
            (release.Manifest.Files.Sum(item => item.Bytes) + source.Length + 1023) / 1024),
            RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        key.SetValue("NoModify", 0, RegistryValueKind.DWord);
        // Pruning runs last and swallows its own errors, so a failed cleanup never undoes or fails
        // a completed registration.
        PruneOldLaunchers(installation, state, sha256);
        return registration;
    }

    /// <summary>
    /// Keeps the current launcher and the previous release's setup hash. If the previous manifest
    /// lists no VelviZo.Setup.exe, it returns without deleting anything.
    /// </summary>
    static void PruneOldLaunchers(
        ReleaseInstallation installation, InstallationState state, string current)
    {
        try
        {
            var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { current };
            if(state.Previous != null)
            {
                var previous = installation.ReadInstalledManifest(state.Previous.ReleaseId);
                var setup = previous.Manifest.Files.SingleOrDefault(item =>
                    item.Path == "VelviZo.Setup.exe");
                if(setup == null) return;
                keep.Add(setup.Sha256);
            }
            foreach(var item in new DirectoryInfo(
                    Path.Combine(installation.Root, "launchers")).EnumerateDirectories())
            {
                // Only folders named by exactly 64 hex characters are candidates, and the
                // executable of the running process is never deleted.
                if(keep.Contains(item.Name) || !ReleaseTrust.Hex(item.Name, 64)) continue;
                var file = Path.Combine(item.FullName, "VelviZo.Setup.exe");
                if(string.Equals(file, Environment.ProcessPath, StringComparison.OrdinalIgnoreCase))
                    continue;
                try
                {
                    ReleaseInstallation.NoLinks(file);
                    // A folder holding anything besides the launcher, such as a copied trust file,
                    // is left in place.
                    if(Directory.EnumerateFileSystemEntries(item.FullName).Any(path =>
                           !path.Equals(file, StringComparison.OrdinalIgnoreCase)))
                        continue;
                    if(File.Exists(file))
                    {
                        // The file is deleted only when its hash still equals the folder name.
                        // FileShare.Delete lets File.Delete go ahead while this hashing handle is
                        // open.
                        using var hashed = new FileStream(
                            file, FileMode.Open, FileAccess.Read,
                            FileShare.Read | FileShare.Delete);
                        if(!Convert.ToHexString(SHA256.HashData(hashed))
                                .Equals(item.Name, StringComparison.OrdinalIgnoreCase))
                            continue;
                        File.Delete(file);
                    }
                    Directory.Delete(item.FullName);
                }
                catch(Exception error)
                    when(error is IOException or UnauthorizedAccessException) { }
            }
        }
        catch(Exception error) when(error is IOException or
            InvalidDataException or UnauthorizedAccessException or
            CryptographicException or JsonException or FormatException) { }
    }

    /// <summary>
    /// Shortcuts are removed only if they point into this root's launchers. The registry key and
    /// setup.json are removed only when the registered location matches root case-insensitively;
    /// root is compared as given, so it must already be a full path.
    /// </summary>
    internal void Remove(string root)
    {
        RemoveOwnedShortcut(Path.Combine(desktop, "VelviZo.lnk"), root);
        RemoveOwnedShortcut(Path.Combine(menu, "VelviZo.lnk"), root);
        if(Directory.Exists(menu) && !Directory.EnumerateFileSystemEntries(menu).Any())
            Directory.Delete(menu);
        using(var key = Registry.CurrentUser.OpenSubKey(registryPath))
            if(key?.GetValue("InstallLocation") is not string value ||
                !Path.GetFullPath(value).Equals(root, StringComparison.OrdinalIgnoreCase))
                return;
        Registry.CurrentUser.DeleteSubKey(registryPath, false);
        var path = Path.Combine(root, "setup.json");
        ReleaseInstallation.NoLinks(path);
        File.Delete(path);
    }

    internal string RegistryPath => registryPath;

    /// <summary>
    /// Quotes, carriage returns and line feeds are rejected because they would break the quoted
    /// command lines written to shortcuts and the registry.
    /// </summary>
    internal static string Quote(string value)
    {
        if(value.Contains('"') || value.Contains('\r') || value.Contains('\n'))
            throw new IOException("Недопустимый путь.");
        return "\"" + value + "\"";
    }

    /// <summary>
    /// A disabled shortcut is removed if either root owns it. An enabled one may overwrite an
    /// existing file only when its target belongs to root or previousRoot; the working directory is
    /// set to root.
    /// </summary>
    void SetShortcut(
        string path,
        bool enabled,
        string target,
        string arguments,
        string root,
        string? previousRoot)
    {
        if(!enabled)
        {
            RemoveOwnedShortcut(path, root);
            if(previousRoot != null)
                RemoveOwnedShortcut(path, previousRoot);
            return;
        }
        ReleaseInstallation.NoLinks(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        if(File.Exists(path))
        {
            var existing = WindowsShortcut.Read(path).Target;
            if(!OwnedTarget(existing, root) &&
                (previousRoot == null || !OwnedTarget(existing, previousRoot)))
                throw new IOException("Ярлык VelviZo уже используется другой установкой.");
        }
        WindowsShortcut.Save(path, target, arguments, root);
    }
    static bool OwnedTarget(string target, string root)
    {
        // Ownership means the target resolves inside root\launchers\ and is named
        // VelviZo.Setup.exe; the trailing separator stops a sibling folder with the same prefix
        // from matching.
        if(!string.IsNullOrWhiteSpace(target))
        {
            var full = Path.GetFullPath(target);
            var prefix = Path.Combine(root, "launchers") + Path.DirectorySeparatorChar;
            if(full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return Path.GetFileName(target).Equals("VelviZo.Setup.exe",
                    StringComparison.OrdinalIgnoreCase);
        }
        return false;
    }
    /// <summary>
    /// Deletes nothing when the file is missing or its target lies outside root's launchers folder.
    /// </summary>
    static void RemoveOwnedShortcut(string path, string root)
    {
        if(!File.Exists(path)) return;
        ReleaseInstallation.NoLinks(path);
        if(OwnedTarget(WindowsShortcut.Read(path).Target, root)) File.Delete(path);
    }
}

/// <summary>
/// Wraps the shell link COM object; each call creates its own instance and releases it in a finally
/// block.
/// </summary>
internal static class WindowsShortcut
{
    static object Create() =>
        Activator.CreateInstance(
            Type.GetTypeFromCLSID(new Guid("00021401-0000-0000-C000-000000000046"))!)!;

    /// <summary>
    /// Because the interface derives directly from IUnknown, calls bind by declaration order, so
    /// these methods must keep the native vtable order; adding or reordering entries would call the
    /// wrong native method.
    /// </summary>
    [ComImport, Guid("000214F9-0000-0000-C000-000000000046"),
        InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder value,
            int capacity, nint data, uint flags);
        void GetIDList(out nint value);
        void SetIDList(nint value);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder value, int capacity);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string value);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder value,
            int capacity);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string value);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder value, int capacity);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string value);
        void GetHotkey(out ushort value);
        void SetHotkey(ushort value);
        void GetShowCmd(out int value);
        void SetShowCmd(int value);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder value,
            int capacity, out int index);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string value, int index);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string value, uint reserved);
        void Resolve(nint window, uint flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string value);
    }

    /// <summary>
    /// Writes target, arguments, working directory, icon and description, then saves through
    /// IPersistFile. The AppId is applied by ShortcutIdentity only after the COM object has been
    /// released.
    /// </summary>
    internal static void Save(string path, string target, string arguments, string directory)
    {
        var instance = Create();
        try
        {
            var link = (IShellLinkW)instance;
            link.SetPath(target);
            link.SetArguments(arguments);
            link.SetWorkingDirectory(directory);
            link.SetIconLocation(target, 0);
            link.SetDescription("VelviZo — инструменты для стримов");
            link.SetShowCmd(1);
            ((System.Runtime.InteropServices.ComTypes.IPersistFile)instance).Save(path, true);
        }
        finally
        {
            Marshal.FinalReleaseComObject(instance);
        }
        ShortcutIdentity.Set(path, WindowsRegistration.AppId);
    }

    /// <summary>
    /// Loads the .lnk through IPersistFile and reads target and arguments into 32768-character
    /// buffers, returning both as strings.
    /// </summary>
    internal static (string Target, string Arguments) Read(string path)
    {
        var instance = Create();
        try
        {
            ((System.Runtime.InteropServices.ComTypes.IPersistFile)instance)
                .Load(path, 0);
            var link = (IShellLinkW)instance;
            var target = new StringBuilder(32768);
            var arguments = new StringBuilder(32768);
            link.GetPath(target, target.Capacity, 0, 4);
            link.GetArguments(arguments, arguments.Capacity);
            return (target.ToString(), arguments.ToString());
        }
        finally
        {
            Marshal.FinalReleaseComObject(instance);
        }
    }
}
