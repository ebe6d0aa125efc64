using System.Diagnostics;
using System.Globalization;

namespace VelviZo.Distribution;

public sealed partial class ReleaseInstallation
{
    /// <summary>Moves a complete tree into place in one rename.</summary>
    private Task StoreVersionAsync(string source, string destination, CancellationToken stop)
    {
        stop.ThrowIfCancellationRequested();
        NoLinks(source); NoLinks(destination);
        Directory.Move(source, destination);
        return Task.CompletedTask;
    }

    /// <summary>Verifies the active version under the operation lock and returns how to start its client.</summary>
    /// <param name="verifyFiles">True hashes every signed file (ReadVersionAsync); false checks only the signed manifest.</param>
    public async Task<ProcessStartInfo> PrepareLaunchAsync(CancellationToken stop, bool verifyFiles)
    {
        var started = Stopwatch.StartNew();
        InstallationState state;
        using (LockRoot(false))
        {
            state = ReadState() ?? throw new IOException("Установка VelviZo не найдена.");
            if (verifyFiles) await ReadVersionAsync(state.Active.ReleaseId, stop).ConfigureAwait(false);
            else ReadInstalledManifest(state.Active.ReleaseId);
        }
        var app = At("versions", state.Active.ReleaseId, "app");
        var start = new ProcessStartInfo(Path.Combine(app, "Velvizo.exe")) { WorkingDirectory = app, UseShellExecute = false };
        start.Environment[DataEnvironmentVariable] = At("data", state.Active.DataId);
        start.Environment[VerificationMsVariable] = started.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture);
        start.Environment[LauncherStartUtcVariable] = Process.GetCurrentProcess().StartTime.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture);
        return start;
    }
}

internal static class PathExtensions
{
    extension(Path)
    {
        /// <summary>net48 lacks this: a path fixed to a drive or root, not relative to the current one.</summary>
        public static bool IsPathFullyQualified(string path) =>
            Path.DirectorySeparatorChar == '/' ? path.StartsWith("/", StringComparison.Ordinal) :
            path.StartsWith(@"\\", StringComparison.Ordinal) || path.Length > 2 && path[1] == ':' && path[2] is '\\' or '/';
    }
}
