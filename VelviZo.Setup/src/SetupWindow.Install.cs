using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using VelviZo.Distribution;

namespace VelviZo.Setup;

sealed partial class SetupWindow {
    /// <summary>Installs the given release or the feed's, and returns the download folder to clean (null when none).</summary>
    async Task<string?> InstallReleaseAsync() {
        if (!updateAndLaunch) RequireWebView();
        var stop = operation!.Token;
        var report = new Progress<ReleaseProgress>(Announce);
        options.Visible = false; working.Visible = true;
        // The release given on the command line is installed as it is; otherwise the feed's is downloaded.
        using var feed = manifest is not null && package is not null ? null : new ReleaseDownload(trust, "https://updates.vendor.example/v1/subscriber/windows-x64/latest", null);
        var release = feed is null ? trust.Verify(ReleaseInstallation.ReadBounded(manifest!, 16_000_000), true) : await feed.CheckAsync(stop);
        EnsureSpace(release.Manifest.PackageBytes + release.Manifest.Files.Sum(file => file.Bytes));
        string? downloads = null;
        var archive = package!;
        try {
            if (feed is not null) {
                downloads = Path.Combine(Path.GetTempPath(), "VelviZo-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(downloads);
                archive = await feed.DownloadAsync(release, downloads, report, stop);
            }
            if (updateAndLaunch) await WaitForPreviousClientAsync(stop);
            await Task.Run(() => installation.InstallAsync(release.Envelope, archive, stop, report), stop);
            if (originalRoot is not null && !originalRoot.Equals(installation.Root, StringComparison.OrdinalIgnoreCase)) ImportPrevious();
            await Register();
            complete = true;
            phase.Text = updateAndLaunch ? "VelviZo обновлён" : "VelviZo установлен";
            progress.Style = System.Windows.Forms.ProgressBarStyle.Continuous; progress.Value = 1000;
            progressText.Text = $"Версия {release.Manifest.Version}";
            status.Text = updateAndLaunch ? "VelviZo откроется автоматически." : "Установка завершена.";
            if (updateAndLaunch) { await LaunchCore(true); closeRequested = true; }
        } catch when (downloads is not null) {
            // The caller cleans the download folder only after a finished install, so a failed or
            // cancelled one removes its downloaded package here.
            try { ReleaseInstallation.NoLinks(downloads); Directory.Delete(downloads, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            throw;
        }
        return downloads;
    }
}
