/*
 * Manages one VelviZo installation folder. Full or delta signed packages are staged and stored as
 * per-release trees under "versions", settings live in per-activation directories under "data",
 * and the current choice is recorded in active.json. Changing operations first take the exclusive
 * operation.lock through LockRoot, then read the state, then take client.lock on the active data
 * directory through DataLock, so a running client blocks the change. Installs verify every file's
 * length and SHA-256 against the signed manifest before SaveState rewrites active.json, so a
 * failure before that point leaves the old selection in force. NoLinks rejects reparse points on
 * every ancestor of each path touched, and pruning deletes only files whose bytes match a verified
 * manifest.
 */
using System.Buffers;
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace VelviZo.Distribution;

/// <summary>Manages a local VelviZo installation rooted at one explicitly chosen directory.</summary>
public sealed partial class ReleaseInstallation
{
    /// <summary>
    /// Web defaults give camelCase property names. The same options serialize both active.json and
    /// retained-installation.json, and indentation keeps them readable.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    public const string DataEnvironmentVariable = "VELVIZO_CLIENT_DATA_ROOT";
    public const string SkipStartupUpdateEnvironmentVariable = "VELVIZO_SKIP_STARTUP_UPDATE";
    public const string VerificationMsVariable = "VELVIZO_LAUNCH_VERIFY_MS";
    public const string LauncherStartUtcVariable = "VELVIZO_LAUNCH_START_UTC_TICKS";
    /// <summary>
    /// Full path with no trailing separator, so paths built by At compare equal to normalized paths
    /// elsewhere, as in FinishUpgradeCleanup.
    /// </summary>
    private readonly string root;
    private readonly ReleaseTrust trust;
    /// <summary>
    /// Optional callback invoked between the fixed stages of InstallCoreAsync. A callback that
    /// throws aborts the install at that stage, before active.json is replaced.
    /// </summary>
    private readonly Action<InstallStep>? checkpoint;
    public string Root => root;
    public ReleaseInstallation(string root, ReleaseTrust trust, Action<InstallStep>? checkpoint = null)
    {
        // Trimming the separator makes the drive-root test below work. For example, "C:\" becomes
        // "C:", which equals its own trimmed path root, so a bare volume is refused.
        this.root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        // The caller's original string is tested, so a relative "apps" is refused even though
        // GetFullPath could resolve it. Paths starting with two backslashes (UNC shares) are
        // refused as well.
        if (!Path.IsPathFullyQualified(root) || root.StartsWith(@"\\", StringComparison.Ordinal) || this.root == Path.GetPathRoot(this.root)?.TrimEnd(Path.DirectorySeparatorChar)) throw new IOException("Use a dedicated local installation folder");
        // Links are checked at construction, and each operation checks them again because the
        // folder can change later.
        NoLinks(this.root);
        this.trust = trust;
        this.checkpoint = checkpoint;
    }

    /// <summary>
    /// Builds paths under root. Each part is a fixed name, or an ID taken from state or from a
    /// manifest.
    /// </summary>
    private string At(params string[] parts) => Path.Combine([root, ..parts]);

    /// <summary>
    /// Returns null when the folder or active.json is absent. It throws when the folder exists
    /// without a valid installation.json, or when active.json fails the shape checks. It never
    /// reads more than 8 KiB.
    /// </summary>
    public InstallationState? ReadState()
    {
        NoLinks(root);
        if (!Directory.Exists(root)) return null;
        RequireOwned();
        if (!File.Exists(At("active.json"))) return null;
        var state = ReleaseTrust.Parse<InstallationState>(ReadBounded(At("active.json"), 8 * 1024));
        // Format must be 1, release IDs 64 hex characters and data IDs 32 hex characters (the GUID
        // "N" form used when data directories are created), and HighestSequence at least 1.
        // Previous may be null.
        if (state.Format != 1 || !Selection(state.Active) || state.Previous is not null && !Selection(state.Previous) || state.HighestSequence < 1 || !ReleaseTrust.Hex(state.HighestReleaseId, 64)) throw new InvalidDataException("Invalid installation state");
        return state;
    }
    private static bool Selection(InstalledSelection s) => s is not null && ReleaseTrust.Hex(s.ReleaseId, 64) && ReleaseTrust.Hex(s.DataId, 32);
    /// <summary>
    /// GetProperty throws when "product" or "format" is missing, so a marker without those
    /// properties fails instead of passing.
    /// </summary>
    private void RequireOwned()
    {
        NoLinks(At("installation.json"));
        using var document = JsonDocument.Parse(ReadBounded(At("installation.json"), 4096));
        if (document.RootElement.GetProperty("product").GetString() != "VelviZo" || document.RootElement.GetProperty("format").GetInt32() != 1) throw new IOException("This folder is not owned by the VelviZo installer");
    }
    /// <summary>
    /// Only installs pass create=true. They create the root and write installation.json, but only
    /// into an empty folder, so a populated folder is never adopted. The returned operation.lock
    /// stream is opened with FileShare.None: holding it is the lock, a second opener gets an
    /// IOException, and disposing it releases the lock.
    /// </summary>
    private FileStream LockRoot(bool create)
    {
        NoLinks(root);
        if (!Directory.Exists(root))
        {
            if (!create) throw new IOException("VelviZo is not installed here");
            Directory.CreateDirectory(root);
        }
        if (!File.Exists(At("installation.json")))
        {
            if (!create || Directory.EnumerateFileSystemEntries(root).Any()) throw new IOException("Use an empty dedicated installation folder");
            // CreateNew makes a concurrent creator fail instead of overwriting the marker.
            using var creator = new FileStream(At("installation.json"), FileMode.CreateNew, FileAccess.Write, FileShare.None);
            JsonSerializer.Serialize(creator, new { format = 1, product = "VelviZo" });
            // The marker is flushed to disk before RequireOwned reads it back.
            creator.Flush(flushToDisk: true);
        }
        RequireOwned();
        NoLinks(At("operation.lock"));
        return new FileStream(At("operation.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }
    /// <summary>
    /// Opens client.lock in the selected data directory exclusively, so the open fails while a
    /// client holds it. A missing data directory is an error and is not recreated, because the data
    /// directory holds the user's settings.
    /// </summary>
    private FileStream DataLock(InstalledSelection selection)
    {
        var data = At("data", selection.DataId);
        NoLinks(data);
        if (!Directory.Exists(data)) throw new IOException("Installed settings are missing; restore them before updating");
        var lockPath = Path.Combine(data, "client.lock");
        NoLinks(lockPath);
        try { return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException error) { throw new IOException("Close the installed VelviZo before updating or rolling back", error); }
    }
    /// <summary>Holds the operation lock that guards changes to this installation.</summary>
    public IDisposable LockRegistration() => LockRoot(false);
    /// <summary>Verifies, extracts, activates a complete version directory, then atomically selects it.</summary>
    public Task<InstallationState> InstallAsync(byte[] envelope, string packagePath, CancellationToken stop = default, IProgress<ReleaseProgress>? progress = null) => InstallCoreAsync(envelope, packagePath, null, stop, progress);
    /// <summary>Same transaction as <see cref="InstallAsync"/>, but requires the exact installed base signed by the same publisher.</summary>
    public Task<InstallationState> InstallDeltaAsync(byte[] envelope, string deltaPath, string baseReleaseId, CancellationToken stop = default, IProgress<ReleaseProgress>? progress = null)
    {
        // The base ID is checked before anything is locked or read.
        if (!ReleaseTrust.Hex(baseReleaseId, 64)) throw new InvalidDataException("Invalid delta base release");
        return InstallCoreAsync(envelope, deltaPath, baseReleaseId, stop, progress);
    }
    /// <summary>
    /// Shared path for full and delta installs: verify the envelope, lock, check the sequence,
    /// verify the package, extract into staging, store the version, copy settings into a new data
    /// directory, then activate with SaveState and prune.
    /// </summary>
    private async Task<InstallationState> InstallCoreAsync(byte[] envelope, string packagePath, string? baseReleaseId, CancellationToken stop, IProgress<ReleaseProgress>? progress)
    {
        // The new envelope is verified before taking the lock and must be current. Installed bases
        // and pruned trees are later verified with requireCurrent false.
        var release = trust.Verify(envelope, requireCurrent: true);
        using var mutex = LockRoot(true);
        var installedState = ReadState();
        // After an uninstall that kept settings, the retained state supplies the sequence floor
        // and the data directory whose settings are copied forward.
        var knownState = installedState ?? RetainedState();
        // Example with HighestSequence 7: sequence 6 is refused, and 7 with a different ID is
        // refused. Sequence 7 with the same ID passes as a reinstall or repair, and 8 passes as an
        // upgrade.
        if (knownState is not null && (release.Manifest.Sequence < knownState.HighestSequence || release.Manifest.Sequence == knownState.HighestSequence && release.Id != knownState.HighestReleaseId)) throw new InvalidDataException("Older or conflicting release sequence refused");
        // Held through activation so no client starts on the old data while settings are copied
        // from it.
        using var activeLock = knownState is null ? null : DataLock(knownState.Active);
        // Keys ignore case, so two manifest paths that differ only in case make ToDictionary
        // throw.
        var expected = release.Manifest.Files.ToDictionary(file => file.Path, StringComparer.OrdinalIgnoreCase);
        // The archive must contain exactly this set. For a full package it is every signed file.
        var archived = expected;
        if (baseReleaseId is not null)
        {
            // A delta must be built against the currently active release, never against itself,
            // and never against a retained state.
            if (installedState?.Active.ReleaseId != baseReleaseId || baseReleaseId == release.Id) throw new InvalidDataException("Delta base is not the active version");
            // The base manifest is read from its own stored tree and must verify, carry the same
            // ID and have a lower sequence.
            var baseEnvelope = ReadBounded(At("versions", baseReleaseId, "release.json"), 16_000_000);
            var baseRelease = trust.Verify(baseEnvelope, requireCurrent: false);
            if (baseRelease.Id != baseReleaseId || baseRelease.Manifest.Sequence >= release.Manifest.Sequence) throw new InvalidDataException("Invalid installed delta base");
            // The archive is then checked against this subset only. The remaining files are copied
            // from the base tree below.
            archived = ReleaseDelta.ChangedFiles(baseRelease, release);
        }
        NoLinks(Path.GetFullPath(packagePath));
        using var input = new FileStream(packagePath, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, useAsync: true);
        progress?.Report(new("verify", 0, 0));
        // A full package must match the signed byte count and whole-file hash before any entry is
        // read. A delta has no whole-file hash, so its entries' own hashes carry the verification.
        if (baseReleaseId is null && (input.Length != release.Manifest.PackageBytes || !EqualHash(await System.Security.Cryptography.SHA256.HashDataAsync(input, stop), release.Manifest.PackageSha256))) throw new InvalidDataException("Package size or SHA-256 mismatch");
        // The delta size must be strictly between 0 and the signed full-package size.
        if (baseReleaseId is not null && (input.Length <= 0 || input.Length >= release.Manifest.PackageBytes)) throw new InvalidDataException("Delta archive size out of bounds");
        checkpoint?.Invoke(InstallStep.PackageVerified);
        // Hashing consumed the stream, so it is rewound before ZipArchive reads it.
        input.Position = 0;
        var reinstall = installedState?.Active.ReleaseId == release.Id;
        // Reinstalling an intact active version rewrites nothing. It only prunes and returns the
        // unchanged state.
        if (reinstall && await IsVersionIntactAsync(release.Id, stop))
        {
            await Task.Run(() => PruneAfterActivation(installedState!, release.Id));
            return installedState!;
        }
        // A 32-hex GUID name, which is the pattern PruneAfterActivation later recognizes as an
        // owned staging directory.
        var staging = At("staging", Guid.NewGuid().ToString("N"));
        NoLinks(staging);
        Directory.CreateDirectory(Path.Combine(staging, "app"));
        // The envelope is written first so PruneSignedTree can remove a partially filled staging
        // tree by reading its manifest.
        File.WriteAllBytes(Path.Combine(staging, "release.json"), release.Envelope);
        try
        {
            using var archive = new ZipArchive(input, ZipArchiveMode.Read, leaveOpen: true);
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            progress?.Report(new("install", 0, expected.Count));
            // Uses the same 80000-entry cap that Walk applies to installed trees.
            if (archive.Entries.Count > 80000) throw new InvalidDataException("Too many archive entries");
            foreach (var entry in archive.Entries)
            {
                stop.ThrowIfCancellationRequested();
                // Entries whose stored attributes mark them as links are refused before anything
                // is written.
                if ((entry.ExternalAttributes >> 16 & 0xF000) == 0xA000 || (entry.ExternalAttributes & 0x400) != 0) throw new InvalidDataException("Archive links are forbidden");
                // Directory entries create nothing. They are accepted only in full packages, and
                // only when some signed file lies beneath them.
                if (entry.FullName.EndsWith('/'))
                {
                    var dir = entry.FullName.TrimEnd('/');
                    if (baseReleaseId is not null || !ReleaseTrust.SafePath(dir) || !release.Manifest.Files.Any(f => f.Path.StartsWith(dir + "/", StringComparison.Ordinal))) throw new InvalidDataException("Unlisted archive directory");
                    continue;
                }
                // Rejects unsafe paths, repeated names, and names not in the expected set. The
                // exact-case comparison is needed because the dictionary lookup ignores case. The
                // declared length must equal the signed size, and CopyVerifiedFile counts the
                // bytes again.
                if (!ReleaseTrust.SafePath(entry.FullName) || !seen.Add(entry.FullName) || !archived.TryGetValue(entry.FullName, out var file) || entry.FullName != file.Path || entry.Length != file.Bytes) throw new InvalidDataException("Unlisted or invalid archive file");
                // The output path comes from the manifest's spelling, not from the entry name.
                var output = Path.Combine(staging, "app", file.Path.Replace('/', Path.DirectorySeparatorChar));
                using var inputFile = entry.Open();
                await CopyVerifiedFile(inputFile, output, file, stop);
                // Progress is reported every 20 files and once at the last expected file.
                if (seen.Count % 20 == 0 || seen.Count == expected.Count) progress?.Report(new("install", seen.Count, expected.Count));
            }
            // seen holds only distinct accepted names, so equal counts mean every file in the
            // archived set appeared.
            if (seen.Count != archived.Count) throw new InvalidDataException("Archive is missing signed files");
            if (baseReleaseId is not null)
            {
                // Unchanged files come from the installed base and are verified against the new manifest.
                var seenBefore = seen.Count;
                foreach (var file in expected.Values.Where(file => !archived.ContainsKey(file.Path)))
                {
                    stop.ThrowIfCancellationRequested();
                    var relative = file.Path.Replace('/', Path.DirectorySeparatorChar);
                    var source = At("versions", baseReleaseId, "app", relative);
                    NoLinks(source);
                    using var inputFile = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, useAsync: true);
                    // A length mismatch is refused before copying, and the hash is checked against
                    // the new manifest inside CopyVerifiedFile.
                    if (inputFile.Length != file.Bytes) throw new InvalidDataException("Installed delta source length mismatch");
                    await CopyVerifiedFile(inputFile, Path.Combine(staging, "app", relative), file, stop);
                    // The counter continues from the archive count, so progress ends at
                    // expected.Count.
                    if (++seenBefore % 20 == 0 || seenBefore == expected.Count) progress?.Report(new("install", seenBefore, expected.Count));
                }
            }
            checkpoint?.Invoke(InstallStep.FilesVerified);
            stop.ThrowIfCancellationRequested();
        }
        catch
        {
            // CopyVerifiedFile has already deleted a partially written file, so this removes only
            // verified files and then the emptied staging tree. A cleanup failure is swallowed so
            // the original exception is rethrown.
            try { PruneSignedTree(staging, release); } catch (Exception failure) when (MaintenanceError(failure)) { }
            throw;
        }
        var destination = At("versions", release.Id);
        NoLinks(destination);
        Directory.CreateDirectory(At("versions"));
        // A missing destination is stored. An existing tree is replaced when it is the reinstalled
        // active version, which reached this point only because it was damaged, or when it fails
        // verification. An intact existing tree is kept and the staging copy is left for pruning.
        if (!Directory.Exists(destination)) await StoreVersionAsync(staging, destination, stop);
        else if (reinstall || !await IsVersionIntactAsync(release.Id, stop)) await ReplaceDamagedVersionAsync(staging, destination, stop);
        checkpoint?.Invoke(InstallStep.VersionStored);
        if (reinstall)
        {
            // A repaired active version keeps the same state and data directory.
            await Task.Run(() => PruneAfterActivation(installedState!, release.Id));
            return installedState!;
        }
        // Each activation gets a fresh data directory. The old one remains, and Previous still
        // points to it for rollback.
        var dataId = Guid.NewGuid().ToString("N");
        var dataPath = At("data", dataId); NoLinks(dataPath); Directory.CreateDirectory(dataPath);
        // The first install has no earlier data and starts with no settings.
        if (knownState is not null) CopySettings(At("data", knownState.Active.DataId), dataPath, stop);
        checkpoint?.Invoke(InstallStep.DataStored);
        stop.ThrowIfCancellationRequested();
        // Previous is taken only from installedState, so an install after an uninstall has no
        // rollback target. The check above guarantees the sequence does not decrease.
        var next = new InstallationState(1, new(release.Id, dataId), installedState?.Active, release.Manifest.Sequence, release.Id);
        checkpoint?.Invoke(InstallStep.BeforeActivate);
        stop.ThrowIfCancellationRequested();
        // This is the activation point. Any failure before it leaves the old active.json in force.
        SaveState(next);
        // The new release ID is passed as already verified, so pruning does not hash it again.
        await Task.Run(() => PruneAfterActivation(next, release.Id));
        return next;
    }
    /// <summary>
    /// Copies while counting and hashing. It fails as soon as the signed size is exceeded, and a
    /// short file fails at the final comparison.
    /// </summary>
    private static async Task CopyVerifiedFile(Stream input, string output, ReleaseFile file, CancellationToken stop)
    {
        NoLinks(output); Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        // CreateNew refuses to overwrite an existing file in staging.
        var target = new FileStream(output, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true);
        try
        {
            using (target)
            {
                using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
                var buffer = ArrayPool<byte>.Shared.Rent(64 * 1024);
                try
                {
                    long bytes = 0;
                    int count;
                    while ((count = await input.ReadAsync(buffer, stop)) > 0)
                    {
                        bytes += count;
                        if (bytes > file.Bytes) throw new InvalidDataException("File exceeds signed size");
                        hash.AppendData(buffer, 0, count);
                        await target.WriteAsync(buffer.AsMemory(0, count), stop);
                    }
                    if (bytes != file.Bytes || !EqualHash(hash.GetHashAndReset(), file.Sha256)) throw new InvalidDataException("File hash mismatch");
                    // The file is flushed to disk only after its hash matched.
                    target.Flush(flushToDisk: true);
                }
                finally { ArrayPool<byte>.Shared.Return(buffer); }
            }
        }
        catch
        {
            // No failed or rejected file is left behind.
            try { NoLinks(output); File.Delete(output); } catch (Exception cleanup) when (MaintenanceError(cleanup)) { }
            // The rejected file has been removed, so the original error propagates alone.
            throw;
        }
    }

    /// <summary>Swaps a damaged version tree for the staged one and restores the old tree if the swap fails.</summary>
    private async Task ReplaceDamagedVersionAsync(string stage, string destination, CancellationToken stop)
    {
        // Enumerating the whole tree first throws on links or too many entries, and honors
        // cancellation, before anything is moved.
        foreach (var _ in Walk(destination)) stop.ThrowIfCancellationRequested();
        // The "repair-" plus GUID name matches the staging pattern, so pruning can later remove
        // this backup.
        var retained = At("staging", "repair-" + Guid.NewGuid().ToString("N"));
        await StoreVersionAsync(destination, retained, stop);
        // The swap ignores cancellation so it cannot stop half done.
        try { await StoreVersionAsync(stage, destination, CancellationToken.None); }
        catch (Exception swapError) when (swapError is IOException or UnauthorizedAccessException)
        {
            try { await StoreVersionAsync(retained, destination, CancellationToken.None); }
            catch (Exception restoreError) when (restoreError is IOException or UnauthorizedAccessException)
            {
                // Both moves failed, and the message tells the user the earlier files remain in
                // the staging folder.
                throw new IOException("Повторите восстановление VelviZo. Прежние файлы сохранены в папке подготовки.", new AggregateException(swapError, restoreError));
            }
            // The old tree was restored, so the swap error is rethrown unchanged.
            throw;
        }
    }
    /// <summary>Swaps active and previous. The state rename is a single atomic activation point.</summary>
    public async Task<InstallationState> RollbackAsync(CancellationToken stop = default)
    {
        // Uses create=false, so a rollback on a folder that is not an installation throws.
        using var mutex = LockRoot(false);
        var state = ReadState() ?? throw new IOException("No active VelviZo version");
        var previous = state.Previous ?? throw new IOException("No previous version to restore");
        // Both data directories are locked, so neither the current nor the restored client can be
        // running.
        using var activeLock = DataLock(state.Active);
        using var priorLock = DataLock(previous);
        // The previous version is fully verified, including every file's hash, before the
        // selection switches.
        await ReadVersionAsync(previous.ReleaseId, stop);
        stop.ThrowIfCancellationRequested();
        // HighestSequence is unchanged, so a rollback never lowers the floor that later installs
        // must meet. Rolling back again swaps the two back.
        var next = state with { Active = previous, Previous = state.Active };
        SaveState(next);
        return next;
    }
    public VerifiedRelease ReadInstalledManifest(string id)
    {
        // The ID is validated before it becomes a path segment.
        if (!ReleaseTrust.Hex(id, 64)) throw new InvalidDataException("Invalid installed version ID");
        var tree = At("versions", id);
        NoLinks(tree);
        var release = trust.Verify(ReadBounded(Path.Combine(tree, "release.json"), 16_000_000), requireCurrent: false);
        // A manifest copied under another version's directory name is refused.
        if (release.Id != id) throw new InvalidDataException("Installed manifest identity mismatch");
        return release;
    }
    /// <summary>Verifies complete exact tree membership plus every byte's length and SHA-256 before launch.</summary>
    public async Task<VerifiedRelease> ReadVersionAsync(string id, CancellationToken stop = default)
    {
        var release = ReadInstalledManifest(id);
        var tree = At("versions", id);
        var expected = release.Manifest.Files.ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase);
        var entries = Walk(Path.Combine(tree, "app")).ToArray();
        // Counts must match, and each file's relative path must be a signed path in exactly the
        // same case.
        if (entries.Length != expected.Count || entries.Any(e => !expected.TryGetValue(e.RelativePath, out var f) || e.RelativePath != f.Path))
        {
            // The error message lists up to three missing and three unsigned paths, compared
            // case-sensitively.
            var present = entries.Select(e => e.RelativePath).ToHashSet(StringComparer.Ordinal);
            var signed = expected.Keys.ToHashSet(StringComparer.Ordinal);
            var missing = expected.Keys.Where(path => !present.Contains(path)).Take(3).ToArray();
            var unsigned = entries.Where(e => !signed.Contains(e.RelativePath)).Select(e => e.RelativePath).Take(3).ToArray();
            throw new InvalidDataException("Файлы установленного VelviZo не совпадают с пакетом." +
                (missing.Length == 0 ? string.Empty : "\nОтсутствуют: " + string.Join(", ", missing)) +
                (unsigned.Length == 0 ? string.Empty : "\nДополнительные файлы: " + string.Join(", ", unsigned)) +
                "\nОткройте официальный установщик VelviZo для обновления или восстановления программы.");
        }
        // Hashes up to four files at once. A buffer size of 1 turns off FileStream's own
        // buffering, because MatchesFile reads in large chunks.
        await Parallel.ForEachAsync(entries, new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = stop }, (entry, token) =>
        {
            using var input = new FileStream(entry.FullName, FileMode.Open, FileAccess.Read, FileShare.Read, 1, FileOptions.SequentialScan);
            if (!MatchesFile(input, expected[entry.RelativePath], token)) throw new InvalidDataException("Installed file changed");
            return ValueTask.CompletedTask;
        }).ConfigureAwait(false);
        return release;
    }
    /// <summary>
    /// Compares the length first and only then hashes. A mismatch returns false rather than
    /// throwing.
    /// </summary>
    private static bool MatchesFile(FileStream stream, ReleaseFile file, CancellationToken stop)
    {
        if (stream.Length != file.Bytes) return false;
        var b = ArrayPool<byte>.Shared.Rent(128 * 1024);
        try
        {
            using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
            while (stream.Read(b) is var n and > 0) { stop.ThrowIfCancellationRequested(); hash.AppendData(b, 0, n); }
            return EqualHash(hash.GetHashAndReset(), file.Sha256);
        }
        finally { ArrayPool<byte>.Shared.Return(b); }
    }

    /// <summary>Returns false only when the signed files themselves are absent/corrupt.</summary>
    public async Task<bool> IsVersionIntactAsync(string id, CancellationToken stop = default)
    {
        // Errors outside IsVersionDamage, such as access denied or a sharing violation, propagate
        // instead of being reported as damage.
        try { await ReadVersionAsync(id, stop).ConfigureAwait(false); return true; }
        catch (Exception error) when (IsVersionDamage(error)) { return false; }
    }
    /// <summary>
    /// The exception types that mean a version's files or manifest are missing or corrupt.
    /// </summary>
    public static bool IsVersionDamage(Exception error) => error is InvalidDataException or FileNotFoundException or DirectoryNotFoundException or JsonException or System.Security.Cryptography.CryptographicException or FormatException;
    public static bool IsClientProfileInUse(IOException error) => error.HResult == -2147024864;
    /// <summary>Imports the supported settings files into a new data directory and activates it atomically with the new state.</summary>
    public void ImportSettings(string sourceDirectory)
    {
        using var mutex = LockRoot(false);
        var state = ReadState() ?? throw new IOException("Install VelviZo before importing settings");
        using var activeLock = DataLock(state.Active);
        // Refuses when the active data directory already holds any supported settings file, so an
        // import never overwrites existing settings.
        if (Directory.EnumerateFiles(At("data", state.Active.DataId)).Any(p => SettingsName(Path.GetFileName(p)))) throw new IOException("Settings already exist; import cannot overwrite them");
        var dataId = Guid.NewGuid().ToString("N");
        var data = At("data", dataId);
        // The import goes into a new directory, and only the state rewrite below switches to it. A
        // failed import leaves the active data directory untouched.
        Directory.CreateDirectory(data);
        CopySettings(Path.GetFullPath(sourceDirectory), data, CancellationToken.None, requireAny: true);
        // Only DataId changes. The release and the sequence fields stay as they were.
        SaveState(state with { Active = state.Active with { DataId = dataId } });
    }
    public void ImportFromInstallation(ReleaseInstallation source)
    {
        // Importing from the same folder is a no-op.
        if (source.Root.Equals(root, StringComparison.OrdinalIgnoreCase)) return;
        using var sourceMutex = source.LockRoot(false);
        // A source that was uninstalled with its settings kept is found through its retained
        // state.
        var sourceState = source.ReadState() ?? source.RetainedState() ?? throw new IOException("Исходная установка не найдена.");
        using var sourceLock = source.DataLock(sourceState.Active);
        var sourceData = Path.Combine(source.Root, "data", sourceState.Active.DataId);
        var sourceFiles = Directory.EnumerateFiles(sourceData).Where(p => SettingsName(Path.GetFileName(p))).ToArray();
        if (sourceFiles.Length == 0) return;
        var state = ReadState() ?? throw new IOException("Сначала установите VelviZo в новую папку.");
        var destination = At("data", state.Active.DataId);
        // When every source settings file already exists with identical bytes, nothing is done.
        // Otherwise ImportSettings runs, which refuses if the destination already has any settings
        // file.
        if (sourceFiles.All(path => File.Exists(Path.Combine(destination, Path.GetFileName(path))) && ReadBounded(path, 16_000_000).SequenceEqual(ReadBounded(Path.Combine(destination, Path.GetFileName(path)), 16_000_000)))) return;
        // Runs while the source locks are still held, and takes this installation's operation lock
        // itself.
        ImportSettings(sourceData);
    }
    /// <summary>
    /// Examples: "gifts-main.json" is accepted. "gifts-.json" is exactly 11 characters and refused,
    /// and "gifts-a b.json" is refused because of the space.
    /// </summary>
    private static bool SettingsName(string name) => name is "panel.json" or "game-library.json" or "gifts.json" or "mobs.json" ||
        name.Length > 11 && name.StartsWith("gifts-", StringComparison.Ordinal) && name.EndsWith(".json", StringComparison.Ordinal) &&
        name[6..^5].All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');
    /// <summary>
    /// Copies only top-level supported files. Each one must be non-empty, at most 16,000,000 bytes,
    /// and parse as a JSON object.
    /// </summary>
    private static void CopySettings(string source, string destination, CancellationToken stop, bool requireAny = false)
    {
        NoLinks(source);
        if (!Directory.Exists(source)) throw new IOException("Settings source does not exist");
        long total = 0; int count = 0;
        foreach (var path in Directory.EnumerateFiles(source).Where(p => SettingsName(Path.GetFileName(p))))
        {
            stop.ThrowIfCancellationRequested(); NoLinks(path);
            var bytes = ReadBounded(path, 16_000_000); total += bytes.Length;
            // The 101st file, or a running total above 64,000,000 bytes, stops the copy.
            if (++count > 100 || total > 64_000_000) throw new IOException("Settings import is too large");
            // A UTF-8 byte-order mark is skipped for parsing, but the original bytes are written
            // unchanged.
            var offset = bytes.AsSpan().StartsWith(new byte[] { 0xef, 0xbb, 0xbf }) ? 3 : 0;
            using var document = JsonDocument.Parse(bytes.AsMemory(offset), new JsonDocumentOptions { MaxDepth = 128 });
            if (document.RootElement.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Settings must be JSON objects");
            File.WriteAllBytes(Path.Combine(destination, Path.GetFileName(path)), bytes);
        }
        if (requireAny && count == 0) throw new IOException("No supported VelviZo settings were found in the selected folder");
    }
    /// <summary>
    /// Writes a GUID-named temporary file in the root and flushes it to disk, then puts it in place
    /// with File.Replace, or with File.Move on the first save. A reader sees either the old or the
    /// new active.json, never a partial one.
    /// </summary>
    private void SaveState(InstallationState state)
    {
        var path = At("active.json");
        var temporary = At("state-" + Guid.NewGuid().ToString("N") + ".tmp");
        NoLinks(path);
        using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { JsonSerializer.Serialize(output, state, Json); output.Flush(flushToDisk: true); }
        if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
    }
    /// <summary>
    /// FixedTimeEquals returns false on a length difference. Malformed hex makes FromHexString
    /// throw a FormatException, which IsVersionDamage counts as damage.
    /// </summary>
    private static bool EqualHash(byte[] bytes, string expected) => System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(bytes, Convert.FromHexString(expected));
    /// <summary>
    /// Refuses empty files and files above the limit, then reads the whole file into one array.
    /// </summary>
    public static byte[] ReadBounded(string path, int limit)
    {
        NoLinks(Path.GetFullPath(path));
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length is < 1 or > int.MaxValue || stream.Length > limit) throw new InvalidDataException("File size out of bounds");
        var bytes = new byte[stream.Length];
        stream.ReadExactly(bytes);
        return bytes;
    }
    /// <summary>
    /// Depth-first walk using an explicit stack. It yields only files, as forward-slash paths
    /// relative to the starting directory, such as "app/bin/x.dll" from a version tree. It is lazy,
    /// so its errors arise during enumeration.
    /// </summary>
    private static IEnumerable<(string RelativePath, string FullName)> Walk(string directory)
    {
        NoLinks(directory);
        var pending = new Stack<string>(); pending.Push(directory); var entries = 0;
        while (pending.TryPop(out var current))
            foreach (var item in new DirectoryInfo(current).EnumerateFileSystemInfos())
            {
                // The 80000 cap counts directories and files across the whole tree.
                if (++entries > 80000 || (item.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Links or excessive entries in installed tree");
                switch (item)
                {
                    case DirectoryInfo: pending.Push(item.FullName); break;
                    default: yield return (Path.GetRelativePath(directory, item.FullName).Replace('\\', '/'), item.FullName); break;
                }
            }
    }
    /// <summary>
    /// Checks the full path and every ancestor up to the volume root. Missing components are
    /// skipped, so a path can be checked before it is created.
    /// </summary>
    public static void NoLinks(string path)
    {
        for (var item = Path.GetFullPath(path); item is not null; item = Path.GetDirectoryName(item))
        {
            try { if ((File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0) throw new IOException("Links in install paths are forbidden"); }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }
    }
    /// <summary>Best-effort cleanup under the operation lock. The active and previous versions are never removed.</summary>
    public long PruneObsoletePrograms()
    {
        // Uses create=false, so a cleanup on a folder that is not an installation throws.
        using var mutex = LockRoot(false);
        var state = ReadState() ?? throw new IOException("Установка VelviZo не найдена.");
        // Blocks cleanup while a client is using the active data. Passing null makes pruning hash
        // any kept version it needs to judge.
        using var reservation = DataLock(state.Active);
        return PruneAfterActivation(state, null);
    }
    /// <summary>
    /// Runs only when appDirectory is the active version's app folder, and at most once per data
    /// directory, tracked by the marker file.
    /// </summary>
    internal long FinishUpgradeCleanup(string appDirectory, CancellationToken stop)
    {
        InstallationState state;
        FileStream reservation;
        string marker;
        using (LockRoot(false))
        {
            state = ReadState() ?? throw new IOException("Установка VelviZo не найдена.");
            if (!string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(appDirectory)), At("versions", state.Active.ReleaseId, "app"), StringComparison.OrdinalIgnoreCase)) return 0;
            marker = At("data", state.Active.DataId, "update-cleanup-v1.done"); NoLinks(marker);
            if (File.Exists(marker)) return 0;
            var lockPath = At("data", state.Active.DataId, "client.lock"); NoLinks(lockPath);
            // FileMode.Open requires client.lock to exist. The reservation is opened while the
            // operation lock is held, and it stays open after that lock is released. While it is
            // open, later DataLock calls, which demand FileShare.None, fail, so the selection
            // cannot change during pruning.
            reservation = new FileStream(lockPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        }
        using (reservation)
        {
            var removed = PruneAfterActivation(state, null, stop);
            stop.ThrowIfCancellationRequested();
            // The empty marker is created only after pruning. A cancellation before this line
            // means the cleanup runs again next time.
            using var created = new FileStream(marker, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            return removed;
        }
    }
    /// <summary>
    /// The exception types that cleanup treats as skippable.
    /// </summary>
    private static bool MaintenanceError(Exception e) => e is IOException or UnauthorizedAccessException or InvalidDataException or System.Security.Cryptography.CryptographicException or JsonException or FormatException;
    private long PruneAfterActivation(InstallationState state, string? verifiedId, CancellationToken stop = default)
    {
        var removed = 0L;
        // The active and previous releases are kept and never removed.
        var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { state.Active.ReleaseId };
        if (state.Previous is not null) keep.Add(state.Previous.ReleaseId);
        var intact = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        if (verifiedId is not null) intact[verifiedId] = true;
        foreach (var parent in new[] { "versions", "staging" })
        {
            try
            {
                var folder = At(parent); NoLinks(folder); if (!Directory.Exists(folder)) continue;
                foreach (var directory in Directory.EnumerateDirectories(folder))
                {
                    stop.ThrowIfCancellationRequested();
                    // In "versions", only 64-hex names outside the keep set are candidates. In
                    // "staging", only 32-hex names, optionally prefixed with "repair-", are
                    // candidates.
                    var id = Path.GetFileName(directory); var owned = parent == "versions" ? ReleaseTrust.Hex(id, 64) && !keep.Contains(id) : ReleaseTrust.Hex(id.StartsWith("repair-", StringComparison.Ordinal) ? id[7..] : id, 32);
                    if (!owned) continue;
                    try
                    {
                        var manifest = Path.Combine(directory, "release.json");
                        var release = trust.Verify(ReadBounded(manifest, 16_000_000), requireCurrent: false);
                        // The stored manifest must carry the directory's ID. A tree whose sequence
                        // exceeds the recorded highest is left alone.
                        if (parent == "versions" && release.Id != id || release.Manifest.Sequence > state.HighestSequence) continue;
                        if (parent != "versions" && keep.Contains(release.Id))
                        {
                            // A staging copy of a kept release is pruned only if the stored
                            // version is intact, so a repair backup survives while the live tree
                            // is damaged. Results are cached per release ID.
                            if (!intact.TryGetValue(release.Id, out var knownIntact)) intact[release.Id] = knownIntact = IsVersionIntactAsync(release.Id, stop).GetAwaiter().GetResult();
                            if (!knownIntact) continue;
                        }
                        removed += PruneSignedTree(directory, release, stop);
                    }
                    catch (Exception e) when (MaintenanceError(e)) { }
                }
            }
            catch (Exception e) when (MaintenanceError(e)) { }
        }
        return removed;
    }
    /// <summary>
    /// Deletes each signed file that is present and matches its hash, then removes emptied
    /// directories deepest first. It deletes release.json and the tree only when nothing else
    /// remains. Example: a tree with release.json and a matching app/a.dll returns a.dll's size
    /// plus the envelope length, and leaves no tree behind.
    /// </summary>
    private static long PruneSignedTree(string tree, VerifiedRelease release, CancellationToken stop = default)
    {
        var app = Path.Combine(tree, "app"); var directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { app }; var bytes = 0L;
        var entries = Walk(tree).Select(item => item.RelativePath).ToHashSet(StringComparer.Ordinal);
        foreach (var file in release.Manifest.Files)
        {
            stop.ThrowIfCancellationRequested(); var path = Path.Combine(app, file.Path.Replace('/', Path.DirectorySeparatorChar));
            // Records every ancestor up to app, which is pre-seeded so the loop stops there.
            for (var dir = Path.GetDirectoryName(path); dir is not null && directories.Add(dir); dir = Path.GetDirectoryName(dir)) { }
            // Walk reports paths relative to the tree, so they carry the "app/" prefix.
            if (!entries.Contains("app/" + file.Path)) continue;
            try
            {
                NoLinks(path);
                using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 1, FileOptions.SequentialScan);
                // A changed file is left in place, and so is its directory.
                if (!MatchesFile(input, file, stop)) continue;
                File.Delete(path); bytes += file.Bytes;
            }
            catch (Exception e) when (MaintenanceError(e)) { }
        }
        foreach (var directory in directories.OrderByDescending(d => d.Length))
        {
            NoLinks(directory);
            if (Directory.Exists(directory) && !Directory.EnumerateFileSystemEntries(directory).Any()) Directory.Delete(directory);
        }
        var manifest = Path.Combine(tree, "release.json");
        if (Directory.EnumerateFileSystemEntries(tree).All(p => p == manifest)) { File.Delete(manifest); bytes += release.Envelope.Length; Directory.Delete(tree); }
        return bytes;
    }
    /// <summary>
    /// Applies the same checks as ReadState except for Previous, and throws an IOException on bad
    /// data.
    /// </summary>
    private InstallationState? RetainedState()
    {
        var path = At("retained-installation.json");
        if (!File.Exists(path)) return null;
        var state = ReleaseTrust.Parse<InstallationState>(ReadBounded(path, 8 * 1024));
        if (state.Format != 1 || !Selection(state.Active) || state.HighestSequence < 1 || !ReleaseTrust.Hex(state.HighestReleaseId, 64))
            throw new IOException("Сохранённые настройки установки повреждены.");
        return state;
    }
    /// <summary>
    /// Verifies everything before deleting anything. Any unknown file or mismatch throws first.
    /// Then it saves the retained state, archives the manifests under "uninstall", deletes the
    /// files and prunes empty folders.
    /// </summary>
    public UninstallResult Uninstall(bool deleteSettings = false, Action<int>? checkpoint = null)
    {
        using var mutex = LockRoot(false);
        var state = ReadState() ?? RetainedState() ?? throw new IOException("Установка VelviZo не найдена.");
        using var activeLock = DataLock(state.Active);
        var removed = new List<string>(); var directories = new List<string>(); var verified = new Dictionary<string, byte[]>();
        if (Directory.Exists(At("versions")))
            foreach (var directory in new DirectoryInfo(At("versions")).EnumerateDirectories())
            {
                NoLinks(directory.FullName);
                if (!ReleaseTrust.Hex(directory.Name, 64)) throw new IOException("В папке версий есть неизвестные файлы. Удаление остановлено.");
                var envelopePath = Path.Combine(directory.FullName, "release.json");
                // Falls back to the copy under "uninstall", which exists once an earlier run
                // reached the archive step.
                var envelope = ReadBounded(File.Exists(envelopePath) ? envelopePath : At("uninstall", directory.Name + ".json"), 16_000_000);
                var release = trust.Verify(envelope, requireCurrent: false);
                if (release.Id != directory.Name) throw new IOException("Не удалось подтвердить папку программы.");
                // The allowed files are the signed files under "app/" plus release.json.
                // Directories themselves are not checked here.
                var manifest = release.Manifest.Files.Select(x => "app/" + x.Path).Append("release.json").ToHashSet(StringComparer.Ordinal);
                foreach (var item in Walk(directory.FullName))
                {
                    if (!manifest.Contains(item.RelativePath)) throw new IOException("В папке программы есть посторонние файлы. Удаление остановлено.");
                    removed.Add(item.FullName);
                }
                directories.Add(directory.FullName); verified.Add(directory.Name, envelope);
            }
        if (Directory.Exists(At("launchers")))
            foreach (var directory in new DirectoryInfo(At("launchers")).EnumerateDirectories())
            {
                NoLinks(directory.FullName);
                if (!ReleaseTrust.Hex(directory.Name, 64)) throw new IOException("Неизвестный файл запуска VelviZo.");
                foreach (var item in Walk(directory.FullName))
                {
                    // "VelviZo.Setup.exe" must hash to its directory name, and
                    // "private-keys-<hex>.json" must hash to the hex in its name. Any other file
                    // maps to an empty string, which fails the hex test.
                    var expected = item.RelativePath == "VelviZo.Setup.exe" ? directory.Name : item.RelativePath.StartsWith("private-keys-", StringComparison.Ordinal) && item.RelativePath.EndsWith(".json", StringComparison.Ordinal) ? item.RelativePath[13..^5] : string.Empty;
                    if (!ReleaseTrust.Hex(expected, 64)) throw new IOException("Неизвестный файл запуска VelviZo.");
                    using var file = File.OpenRead(item.FullName);
                    if (!EqualHash(System.Security.Cryptography.SHA256.HashData(file), expected)) throw new IOException("Файл запуска изменён. Переустановите VelviZo перед удалением.");
                    removed.Add(item.FullName);
                }
                directories.Add(directory.FullName);
            }
        var self = Environment.ProcessPath;
        // Refuses when the running executable is among the files to delete.
        if (self is not null && removed.Any(path => path.Equals(self, StringComparison.OrdinalIgnoreCase))) throw new IOException("Запустите удаление через настройки Windows или загруженный установщик.");
        var retained = At("retained-installation.json"); NoLinks(retained);
        var retainedTemporary = At("retained-" + Guid.NewGuid().ToString("N") + ".tmp");
        // The retained state is written before any deletion, so a later install or import still
        // finds the sequence floor and data ID. When settings are deleted, it is removed at the
        // end.
        using (var output = new FileStream(retainedTemporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { JsonSerializer.Serialize(output, state, Json); output.Flush(flushToDisk: true); }
        if (File.Exists(retained)) File.Replace(retainedTemporary, retained, null); else File.Move(retainedTemporary, retained);
        // Deletes every data file except the active client.lock, which is still held.
        if (deleteSettings) removed.AddRange(Walk(At("data")).Where(item => !item.FullName.Equals(At("data", state.Active.DataId, "client.lock"), StringComparison.OrdinalIgnoreCase)).Select(item => item.FullName));
        NoLinks(At("uninstall")); Directory.CreateDirectory(At("uninstall"));
        foreach (var manifest in verified)
        {
            var destination = At("uninstall", manifest.Key + ".json"); NoLinks(destination);
            // An existing archived manifest must match byte for byte, and it is not rewritten.
            if (File.Exists(destination)) { if (!ReadBounded(destination, 16_000_000).SequenceEqual(manifest.Value)) throw new IOException("История удаления изменена."); continue; }
            using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            output.Write(manifest.Value); output.Flush(flushToDisk: true);
        }
        var completed = 0;
        // The checkpoint receives the running count of deleted files.
        foreach (var path in removed) { NoLinks(path); File.Delete(path); checkpoint?.Invoke(++completed); }
        foreach (var directory in directories) RemoveEmptyDirectories(directory);
        foreach (var parent in new[] { "versions", "launchers" }) if (Directory.Exists(At(parent))) RemoveEmptyDirectories(At(parent));
        NoLinks(At("active.json")); File.Delete(At("active.json"));
        // The lock is released before its file is deleted, then the emptied data folders and the
        // retained state are removed.
        if (deleteSettings) { activeLock.Dispose(); File.Delete(At("data", state.Active.DataId, "client.lock")); RemoveEmptyDirectories(At("data")); File.Delete(retained); }
        return new UninstallResult(removed.Count, !deleteSettings, root);
    }
    /// <summary>
    /// Post-order: children are emptied first, then the given directory is deleted if it is left
    /// empty.
    /// </summary>
    private static void RemoveEmptyDirectories(string root)
    {
        NoLinks(root);
        foreach (var child in Directory.EnumerateDirectories(root)) RemoveEmptyDirectories(child);
        if (!Directory.EnumerateFileSystemEntries(root).Any()) Directory.Delete(root);
    }
}
