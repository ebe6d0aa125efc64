/*
 * Runs update checks and downloads against a LoopbackFeed. The fixture is created with the feed's
 * origin, and each test points feed.Folder at the feed output of one published sequence. That
 * switch changes which release is offered. The last test starts a real installed client and reads
 * its output.
 */
using VelviZo.Distribution;
using Xunit;

namespace VelviZo.Tests;

public class UpdateTests
{
    [Fact]
    public async Task FeedCheckAndDownloadAreBoundToTheSignedPackage()
    {
        using var feed = new LoopbackFeed();
        using var f = new Fixture(feed.Origin);
        var release = f.Publish(1, ("Velvizo.exe", "client"));
        // The folder is set after publishing because the feed output exists only once the release
        // has been published.
        feed.Folder = Path.Combine(f.Output(1), "feed");
        using var download = new ReleaseDownload(f.Trust(), feed.Latest, null);
        var offered = await download.CheckAsync();
        Assert.Equal(release.Id, offered.Id);
        var reports = new List<ReleaseProgress>();
        var folder = Directory.CreateDirectory(Path.Combine(f.Folder, "download")).FullName;
        var package = await download.DownloadAsync(offered, folder, new SyncProgress(reports.Add));
        Assert.Equal(File.ReadAllBytes(f.Package(1)), File.ReadAllBytes(package));
        // The first progress report is "origin" with zero counts, and the last is "download" with
        // the full signed package size.
        Assert.Equal(new ReleaseProgress("origin", 0, 0), reports[0]);
        Assert.Equal(new ReleaseProgress("download", release.Manifest.PackageBytes, release.Manifest.PackageBytes), reports[^1]);
        await f.Installation().InstallAsync(offered.Envelope, package);
        var served = Path.Combine(feed.Folder, new Uri(release.Manifest.PackageUrl).AbsolutePath.TrimStart('/'));
        // Served bytes that are longer, or of the right length but wrong content, are both refused
        // against the signed size and hash.
        File.AppendAllText(served, "more");
        await Assert.ThrowsAsync<InvalidDataException>(() => download.DownloadAsync(offered, Directory.CreateDirectory(Path.Combine(f.Folder, "longer")).FullName));
        File.WriteAllBytes(served, new byte[release.Manifest.PackageBytes]);
        await Assert.ThrowsAsync<InvalidDataException>(() => download.DownloadAsync(offered, Directory.CreateDirectory(Path.Combine(f.Folder, "other")).FullName));
        using var elsewhere = new ReleaseDownload(f.Trust(), "https://updates.vendor.example/latest", null);
        // A feed address outside the trusted origin fails with IOException.
        await Assert.ThrowsAsync<IOException>(() => elsewhere.CheckAsync());
    }

    [Fact]
    public async Task ClientUpdateCheckOffersNewerReleasesAndHandsOverToTheSignedSetup()
    {
        using var feed = new LoopbackFeed();
        using var f = new Fixture(feed.Origin);
        var first = f.Publish(1, ("Velvizo.exe", "client 1"), ("VelviZo.Setup.exe", "setup 1"));
        var second = f.Publish(2, ("Velvizo.exe", "client 2"), ("VelviZo.Setup.exe", "setup 2"));
        await f.Install(first);
        var app = f.AppFolder(first.Id);
        using var check = new InstalledUpdateCheck(f.Trust(), feed.Latest);
        feed.Folder = Path.Combine(f.Output(1), "feed");
        // When the feed offers the installed release, the offer's last field is false; for
        // sequence 2 it becomes true.
        Assert.Equal(new InstalledUpdateOffer(first.Id, "1.1", 1, false), await check.CheckAsync(app));
        feed.Folder = Path.Combine(f.Output(2), "feed");
        Assert.Equal(new InstalledUpdateOffer(second.Id, "1.2", 2, true), await check.CheckAsync(app));
        var setup = first.Manifest.Files.Single(file => file.Path == "VelviZo.Setup.exe").Sha256;
        var start = InstalledUpdateHandoff.Prepare(app, setup, installAndLaunch: true, automatic: true);
        Assert.Equal(Path.Combine(app, "VelviZo.Setup.exe"), start.FileName);
        // The handoff starts the installed setup with the root, the update flags and this
        // process's id to wait for.
        Assert.Equal($"--root {f.Root} --check-updates --update-and-launch --wait-for-client {Environment.ProcessId} --automatic-update", start.Arguments);
        // A setup hash that does not match the setup exe in the app folder is refused.
        Assert.Throws<IOException>(() => InstalledUpdateHandoff.Prepare(app, second.Manifest.Files.Single(file => file.Path == "VelviZo.Setup.exe").Sha256));
        await f.Install(second);
        // Once release 2 is active, both the handoff and the check from release 1's app folder are
        // refused.
        Assert.Throws<IOException>(() => InstalledUpdateHandoff.Prepare(app, setup));
        await Assert.ThrowsAsync<IOException>(() => check.CheckAsync(app));
        feed.Folder = Path.Combine(f.Output(1), "feed");
        // A feed that offers an older sequence than the one installed makes the check fail.
        await Assert.ThrowsAsync<IOException>(() => check.CheckAsync(f.AppFolder(second.Id)));
    }

    [Fact]
    public async Task ClientReportsARefusedUpdateCheckInOneLine()
    {
        using var f = new Fixture();
        await f.Install(f.PublishClient(1));
        // The built library embeds no keys, so the installed release is refused before the feed is asked.
        var start = await f.Installation().PrepareLaunchAsync(CancellationToken.None, true);
        start.RedirectStandardOutput = true;
        using var client = System.Diagnostics.Process.Start(start)!;
        var output = client.StandardOutput.ReadToEnd();
        client.WaitForExit();
        // The client exits with code 1 after printing the cleanup line and a one-line update-check
        // failure.
        Assert.Equal(1, client.ExitCode);
        Assert.EndsWith($"upgrade cleanup removed 0 bytes{Environment.NewLine}update check failed: Unknown release key{Environment.NewLine}", output);
    }
}

/// <summary>Reports progress on the caller's thread.</summary>
sealed class SyncProgress(Action<ReleaseProgress> report) : IProgress<ReleaseProgress>
{
    /// <summary>
    /// The report is forwarded at once on the calling thread, unlike Progress&lt;T&gt;, which posts
    /// to a synchronization context; this way every report is already in the list when
    /// DownloadAsync returns.
    /// </summary>
    public void Report(ReleaseProgress value) => report(value);
}
