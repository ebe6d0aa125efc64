/*
 * Checks a signed update feed against a local installation laid out as root/versions/<64-hex
 * release id>/app, and prepares the launch of the bundled setup program. CheckAsync finds the root
 * from the running app directory, verifies the active release's signed release.json, then fetches
 * the feed's offer. It accepts the offer only if the installation state stayed the same during the
 * fetch and the offer is neither older than nor in conflict with the highest recorded sequence.
 * Prepare repeats the layout checks, confirms installation.json and active.json, and hashes
 * VelviZo.Setup.exe before returning start info for it.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace VelviZo.Distribution;

/// <summary>
/// Available is true when the offered id differs from the active release id, even if the offer
/// equals the highest release already recorded.
/// </summary>
public sealed record InstalledUpdateOffer(string ReleaseId, string Version, long Sequence, bool Available);

public sealed class InstalledUpdateCheck : IDisposable
{
    public const string Feed = "https://updates.example/v1/subscriber/windows-x64/latest";
    public static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(1);
    public static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);
    public static readonly TimeSpan RetryInterval = TimeSpan.FromMinutes(15);
    private readonly ReleaseTrust trust;
    private readonly ReleaseDownload download;

#pragma warning disable CA1001
    /// <summary>
    /// The same trust object goes to the downloader and is kept for verifying the installed release
    /// in CheckAsync.
    /// </summary>
    public InstalledUpdateCheck(ReleaseTrust trust, string feed, HttpMessageHandler? testHandler = null)
    {
        this.trust = trust;
        download = new ReleaseDownload(trust, feed, testHandler);
    }
#pragma warning restore CA1001

    /// <summary>
    /// Reads the key list embedded in the assembly, or throws IOException when the resource is
    /// absent, and builds a checker for the public Feed.
    /// </summary>
    public static InstalledUpdateCheck PublicSubscriber()
    {
        using Stream keys = typeof(InstalledUpdateCheck).Assembly
            .GetManifestResourceStream("VelviZo.Distribution.TrustedReleaseKeys.json")
            ?? throw new IOException("Канал обновлений не настроен.");
        using MemoryStream contents = new();
        keys.CopyTo(contents);
        return new(
            new(ReleaseTrust.Parse<ReleaseKey[]>(contents.ToArray()), "subscriber", null),
            Feed);
    }

    public async Task<InstalledUpdateOffer> CheckAsync(string appDirectory, CancellationToken stop = default)
    {
        string root = InstalledUpdateHandoff.RootFor(appDirectory);
        ReleaseInstallation installation = new(root, trust, null);
        InstallationState before = installation.ReadState() ?? throw new IOException("VelviZo не установлен.");
        // For .../versions/<id>/app, the parent of the trimmed full path is named <id>. It must be
        // the active release, so an older version's app directory is refused.
        if (Path.GetFileName(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(
            appDirectory)))) != before.Active.ReleaseId) throw new IOException("Откройте актуальную установленную версию VelviZo.");
        VerifiedRelease installed = trust.Verify(ReleaseInstallation.ReadBounded(Path.Combine(root, "versions",
            before.Active.ReleaseId, "release.json"), 16_000_000), false);
        // The installed release must be the active one, and its sequence can't exceed the recorded
        // highest. For example, highest 7 with installed 8 throws.
        if (installed.Id != before.Active.ReleaseId || before.HighestSequence < installed.Manifest.Sequence)
            throw new IOException("Состояние установленной версии изменилось.");
        VerifiedRelease offered = await download.CheckAsync(stop).ConfigureAwait(false);
        // Re-reading the state after the download catches a change made while the fetch was in
        // progress. Any difference from the snapshot throws.
        if (installation.ReadState() != before)
            throw new IOException("Установленная версия изменилась во время проверки.");
        // With highest sequence 7 and release A recorded, an offer of 6 throws and 7 with id B
        // throws, while 7 with id A and any 8 are accepted.
        if (offered.Manifest.Sequence < before.HighestSequence || (offered.Manifest.Sequence == before.HighestSequence &&
            offered.Id != before.HighestReleaseId)) throw new IOException("Сервер предложил устаревшее или конфликтующее обновление.");
        return new(offered.Id, offered.Manifest.Version, offered.Manifest.Sequence,
            offered.Id != before.Active.ReleaseId);
    }

    public long FinishUpgradeCleanup(string appDirectory, CancellationToken stop = default) =>
        new ReleaseInstallation(InstalledUpdateHandoff.RootFor(appDirectory), trust, null).FinishUpgradeCleanup(appDirectory, stop);

    public void Dispose() => download.Dispose();
}

public static class InstalledUpdateHandoff
{
    /// <summary>
    /// Accepts only a path ending in versions/&lt;64 hex&gt;/app and runs NoLinks on the app
    /// directory before returning the directory above versions.
    /// </summary>
    internal static string RootFor(string appDirectory)
    {
        DirectoryInfo app = new(Path.GetFullPath(appDirectory));
        if (app.Name != "app" || app.Parent is not { } release || release.Parent?.Name != "versions" ||
            release.Parent.Parent is not { } root || !ReleaseTrust.Hex(release.Name, 64))
            throw new IOException("Для обновлений установите VelviZo через установщик.");
        ReleaseInstallation.NoLinks(app.FullName);
        return root.FullName;
    }

    public static ProcessStartInfo Prepare(
        string appDirectory,
        string expectedSha256,
        bool installAndLaunch = false,
        bool automatic = false)
    {
        // Checking for 64 hex characters first means Convert.FromHexString yields 32 bytes, the
        // SHA-256 length compared by FixedTimeEquals.
        if (!ReleaseTrust.Hex(expectedSha256, 64))
            throw new IOException("В этой копии не настроен установщик обновлений.");
        DirectoryInfo app = new(Path.GetFullPath(appDirectory));
        DirectoryInfo? release = app.Parent;
        DirectoryInfo? versions = release?.Parent;
        DirectoryInfo? root = versions?.Parent;
        if (app.Name != "app" || versions?.Name != "versions" || release is null || root is null ||
            !ReleaseTrust.Hex(release.Name, 64))
            throw new IOException("Для обновлений установите VelviZo через установщик.");
        ReleaseInstallation.NoLinks(app.FullName);
        using JsonDocument installationDocument = JsonDocument.Parse(ReleaseInstallation.ReadBounded(
            Path.Combine(root.FullName, "installation.json"), 4096));
        using JsonDocument activeDocument = JsonDocument.Parse(ReleaseInstallation.ReadBounded(Path.Combine(root.FullName, "active.json"), 8192));
        // Missing properties or wrong JSON kinds throw from GetProperty, GetString or GetInt32
        // rather than comparing unequal.
        if (installationDocument.RootElement.GetProperty("product").GetString() != "VelviZo" ||
            installationDocument.RootElement.GetProperty("format").GetInt32() != 1 ||
            activeDocument.RootElement.GetProperty("active").GetProperty("releaseId").GetString() != release.Name)
            throw new IOException("Откройте актуальную установленную версию VelviZo.");
        string installer = Path.Combine(app.FullName, "VelviZo.Setup.exe");
        ReleaseInstallation.NoLinks(installer);
        using FileStream verified = File.OpenRead(installer);
        if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(verified), Convert.FromHexString(expectedSha256)))
            throw new IOException("Установщик обновлений повреждён. Загрузите установку VelviZo с официального сайта.");
        ProcessStartInfo start = new(installer)
        {
            UseShellExecute = false,
            WorkingDirectory = root.FullName,
        };
        // ArgumentList passes the root path as a single argument even when it contains spaces.
        start.ArgumentList.Add("--root");
        start.ArgumentList.Add(root.FullName);
        start.ArgumentList.Add("--check-updates");
        if (installAndLaunch)
        {
            start.ArgumentList.Add("--update-and-launch");
            start.ArgumentList.Add("--wait-for-client");
            start.ArgumentList.Add(Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
            if (automatic) start.ArgumentList.Add("--automatic-update");
        }
        // Keys are copied with ToArray, because removing from the environment dictionary while
        // enumerating it would throw. The child keeps the rest of the environment.
        foreach (string key in start.Environment.Keys.Where(k =>
            k.StartsWith("VELVIZO_", StringComparison.OrdinalIgnoreCase) ||
            k.StartsWith("WEBVIEW2_", StringComparison.OrdinalIgnoreCase)).ToArray())
            start.Environment.Remove(key);
        return start;
    }
}
