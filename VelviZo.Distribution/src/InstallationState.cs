namespace VelviZo.Distribution;

/// <summary>A version and the data folder it runs with.</summary>
public sealed record InstalledSelection(string ReleaseId, string DataId);

/// <summary>The contents of active.json: the active and previous selections and the sequence floor.</summary>
public sealed record InstallationState(int Format, InstalledSelection Active, InstalledSelection? Previous, long HighestSequence, string HighestReleaseId);

/// <summary>The checkpoints of an install transaction.</summary>
public enum InstallStep { PackageVerified, FilesVerified, VersionStored, DataStored, BeforeActivate }

/// <summary>A stage of an install or download, with its completed and total counts (total 0 when unknown).</summary>
public sealed record ReleaseProgress(string Stage, long Completed, long Total);

public sealed record UninstallResult(int RemovedFiles, bool SettingsKept, string Root);

public static class ReleaseDelta
{
    /// <summary>The release's files that the base lacks or that differ from it in size or SHA-256.</summary>
    public static Dictionary<string, ReleaseFile> ChangedFiles(VerifiedRelease baseRelease, VerifiedRelease release)
    {
        var before = baseRelease.Manifest.Files.ToDictionary(file => file.Path, StringComparer.OrdinalIgnoreCase);
        return release.Manifest.Files
            .Where(file => !before.TryGetValue(file.Path, out var old) || old.Bytes != file.Bytes || old.Sha256 != file.Sha256)
            .ToDictionary(file => file.Path, StringComparer.OrdinalIgnoreCase);
    }
}
