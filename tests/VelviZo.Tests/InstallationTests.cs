/*
 * Exercises ReleaseInstallation against a Fixture folder. Each test publishes signed releases with
 * given file contents, then installs full and delta packages, checks installed versions, rolls
 * back, carries settings, prunes, uninstalls and prepares a launch. Each test builds its own
 * Fixture inside a using. Later steps in a test rely on the state that earlier steps left, so the
 * order of calls within a test matters. Results are observed through ReadState, the app folder of
 * each release id and the data folder of the active selection.
 */
using VelviZo.Distribution;
using Xunit;

namespace VelviZo.Tests;

public class InstallationTests
{
    [Fact]
    public async Task FullInstallReinstallAndRepair()
    {
        using var f = new Fixture();
        // Publish takes a sequence number and (path, content) pairs; release.Id then names the
        // version folder that AppFolder returns.
        var release = f.Publish(1, ("Velvizo.exe", "client"), ("lib/core.dll", "core"));
        var state = await f.Install(release);
        // The data id is chosen at install time and cannot be predicted, so the test copies it
        // from the result and checks only that the release id is the one published.
        Assert.Equal(new InstalledSelection(release.Id, state.Active.DataId), state.Active);
        Assert.Equal("core", File.ReadAllText(Path.Combine(f.AppFolder(release.Id), "lib", "core.dll")));
        // Installing the same release again returns an equal state, so a reinstall neither picks a
        // new data selection nor changes Previous.
        Assert.Equal(state, await f.Install(release));
        // Overwriting one installed file makes the intact check fail; installing the same release
        // a third time repairs the folder and still returns the original state.
        File.WriteAllText(Path.Combine(f.AppFolder(release.Id), "lib", "core.dll"), "damaged");
        Assert.False(await f.Installation().IsVersionIntactAsync(release.Id));
        Assert.Equal(state, await f.Install(release));
        Assert.True(await f.Installation().IsVersionIntactAsync(release.Id));
    }

    [Fact]
    public async Task InstallRefusesDowngradesForeignFoldersAndBadPackages()
    {
        using var f = new Fixture();
        var first = f.Publish(1, ("Velvizo.exe", "client 1"));
        var second = f.Publish(2, ("Velvizo.exe", "client 2"));
        // The envelope of release 1 paired with the package of release 2 is refused as invalid
        // data before anything is installed.
        await Assert.ThrowsAsync<InvalidDataException>(() => f.Installation().InstallAsync(first.Envelope, f.Package(2)));
        await f.Install(second);
        // Once sequence 2 is installed, sequence 1 counts as a downgrade and is refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => f.Install(first));
        var conflicting = f.Publish(2, ("Velvizo.exe", "another client 2"));
        // A different release that reuses the installed sequence number is refused, even though
        // its sequence is not lower.
        await Assert.ThrowsAsync<InvalidDataException>(() => f.Install(conflicting));
        Directory.CreateDirectory(Path.Combine(f.Folder, "foreign"));
        File.WriteAllText(Path.Combine(f.Folder, "foreign", "notes.txt"), "mine");
        // A root that already holds an unrelated file fails with IOException, not
        // InvalidDataException, so a folder conflict can be told apart from a bad package by the
        // exception type.
        await Assert.ThrowsAsync<IOException>(() => f.Install(second, f.Installation(Path.Combine(f.Folder, "foreign"))));
    }

    [Fact]
    public async Task UnsafeOrIncompleteArchivesWriteNothing()
    {
        using var f = new Fixture();
        var release = f.Publish(1, ("Velvizo.exe", "client"));
        // Each archive differs from the signed file list in exactly one way: a path leaving the
        // root, an extra entry, a name that differs only in case, a duplicate entry, changed
        // contents, or no entries at all.
        foreach (var entries in new[]
        {
            new[] { ("Velvizo.exe", "client"), ("../evil.dll", "x") }, [("Velvizo.exe", "client"), ("extra.dll", "x")],
            [("velvizo.exe", "client")], [("Velvizo.exe", "client"), ("Velvizo.exe", "client")], [("Velvizo.exe", "CLIENT")], [],
        })
        {
            var zip = f.Zip(Guid.NewGuid().ToString("N") + ".zip", entries);
            var bytes = File.ReadAllBytes(zip);
            // The manifest is re-signed with the real size and hash of each zip, so only the
            // archive contents can cause the refusal.
            var envelope = f.Sign(release.Manifest with { PackageBytes = bytes.Length, PackageSha256 = Publisher.ReleasePublisher.Sha256(bytes) });
            await Assert.ThrowsAsync<InvalidDataException>(() => f.Installation().InstallAsync(envelope, zip));
        }
        // After every refusal there is still no state, no versions folder, and no file under
        // staging other than ones named release.json.
        Assert.Null(f.Installation().ReadState());
        Assert.False(Directory.Exists(Path.Combine(f.Root, "versions")));
        Assert.Empty(Directory.EnumerateFiles(Path.Combine(f.Root, "staging"), "*", SearchOption.AllDirectories).Where(p => !p.EndsWith("release.json")));
    }

    [Fact]
    public async Task DeltaInstallTakesUnchangedFilesFromTheActiveBase()
    {
        using var f = new Fixture();
        var first = f.Publish(1, ("Velvizo.exe", "client 1"), ("lib/core.dll", "core"));
        var second = f.Publish(2, ("Velvizo.exe", "client 2 with more"), ("lib/core.dll", "core"));
        // ChangedFiles lists only the paths whose content differs between the two manifests;
        // lib/core.dll is identical, so the delta zip carries only the exe.
        Assert.Equal(["Velvizo.exe"], ReleaseDelta.ChangedFiles(first, second).Keys);
        var delta = f.Zip("delta.zip", ("Velvizo.exe", "client 2 with more"));
        // A delta is refused while its base release is not installed.
        await Assert.ThrowsAsync<InvalidDataException>(() => f.Installation().InstallDeltaAsync(second.Envelope, delta, first.Id));
        await f.Install(first);
        // A base id that matches no installed release is refused, even after the real base has
        // been installed.
        await Assert.ThrowsAsync<InvalidDataException>(() => f.Installation().InstallDeltaAsync(second.Envelope, delta, new string('0', 64)));
        // A zip that carries the unchanged lib/core.dll as well as the exe is refused when it is
        // installed as a delta.
        await Assert.ThrowsAsync<InvalidDataException>(() => f.Installation().InstallDeltaAsync(second.Envelope, f.Zip("full.zip", ("Velvizo.exe", "client 2 with more"), ("lib/core.dll", "core")), first.Id));
        File.WriteAllText(Path.Combine(f.AppFolder(first.Id), "lib", "core.dll"), "tampered");
        // Unchanged files are taken from the base app folder, so a tampered base file makes the
        // delta fail; restoring the content on the next line lets the same call succeed.
        await Assert.ThrowsAsync<InvalidDataException>(() => f.Installation().InstallDeltaAsync(second.Envelope, delta, first.Id));
        File.WriteAllText(Path.Combine(f.AppFolder(first.Id), "lib", "core.dll"), "core");
        var state = await f.Installation().InstallDeltaAsync(second.Envelope, delta, first.Id);
        Assert.Equal(second.Id, state.Active.ReleaseId);
        Assert.Equal(first.Id, state.Previous!.ReleaseId);
        // ReadVersionAsync throws on a damaged version, as the next test shows, so completing here
        // confirms that the version built from the delta matches its manifest.
        await f.Installation().ReadVersionAsync(second.Id);
    }

    [Fact]
    public async Task VersionVerificationFindsExtraMissingAndChangedFiles()
    {
        using var f = new Fixture();
        var release = f.Publish(1, ("Velvizo.exe", "client"), ("lib/core.dll", "core"));
        await f.Install(release);
        var app = f.AppFolder(release.Id);
        File.WriteAllText(Path.Combine(app, "extra.dll"), "x");
        // An unlisted file is reported, and the exception message names it.
        Assert.Contains("extra.dll", (await Assert.ThrowsAsync<InvalidDataException>(() => f.Installation().ReadVersionAsync(release.Id))).Message);
        File.Delete(Path.Combine(app, "extra.dll"));
        // A rename that changes only letter case counts as a missing file: the message names the
        // manifest path lib/core.dll, so paths are compared case-sensitively.
        File.Move(Path.Combine(app, "lib", "core.dll"), Path.Combine(app, "lib", "Core.dll"));
        Assert.Contains("lib/core.dll", (await Assert.ThrowsAsync<InvalidDataException>(() => f.Installation().ReadVersionAsync(release.Id))).Message);
        File.Move(Path.Combine(app, "lib", "Core.dll"), Path.Combine(app, "lib", "core.dll"));
        // "CLIENT" has the same length as "client", so this check relies on file content rather
        // than size alone.
        File.WriteAllText(Path.Combine(app, "Velvizo.exe"), "CLIENT");
        await Assert.ThrowsAsync<InvalidDataException>(() => f.Installation().ReadVersionAsync(release.Id));
        // Replacing the stored release.json with an empty object also makes the version not
        // intact, so the stored envelope is part of the check.
        File.WriteAllText(Path.Combine(f.Root, "versions", release.Id, "release.json"), "{}");
        Assert.False(await f.Installation().IsVersionIntactAsync(release.Id));
    }

    [Fact]
    public async Task RollbackSwapsActiveAndPreviousAndKeepsTheSequenceFloor()
    {
        using var f = new Fixture();
        var first = f.Publish(1, ("Velvizo.exe", "client 1"));
        var second = f.Publish(2, ("Velvizo.exe", "client 2"));
        await f.Install(first);
        // With only one version installed there is nothing to roll back to, and the call fails
        // with IOException.
        await Assert.ThrowsAsync<IOException>(() => f.Installation().RollbackAsync());
        var updated = await f.Install(second);
        var rolledBack = await f.Installation().RollbackAsync();
        Assert.Equal(updated.Previous, rolledBack.Active);
        Assert.Equal(updated.Active, rolledBack.Previous);
        // HighestSequence stays at 2 after the rollback, which is why installing sequence 1 again
        // on the next line is still refused as a downgrade.
        Assert.Equal(2, rolledBack.HighestSequence);
        await Assert.ThrowsAsync<InvalidDataException>(() => f.Install(first));
        File.WriteAllText(Path.Combine(f.AppFolder(second.Id), "Velvizo.exe"), "damaged");
        // A damaged rollback target is refused, and the state read back afterwards is unchanged.
        await Assert.ThrowsAsync<InvalidDataException>(() => f.Installation().RollbackAsync());
        Assert.Equal(rolledBack, f.Installation().ReadState());
    }

    [Fact]
    public async Task SettingsAreCopiedOnUpdateAndImportedOnlyIntoEmptySettings()
    {
        using var f = new Fixture();
        var first = f.Publish(1, ("Velvizo.exe", "client 1"));
        var state = await f.Install(first);
        File.WriteAllText(Path.Combine(f.Data(state), "panel.json"), "{\"theme\":1}");
        File.WriteAllText(Path.Combine(f.Data(state), "cache.bin"), "x");
        var updated = await f.Install(f.Publish(2, ("Velvizo.exe", "client 2")));
        // Of the two files written into the old data folder, only panel.json appears in the data
        // folder of the new selection.
        Assert.Equal(["panel.json"], Directory.EnumerateFiles(f.Data(updated)).Select(Path.GetFileName));
        // Importing settings into an installation whose settings are not empty fails with
        // IOException.
        Assert.Throws<IOException>(() => f.Installation().ImportSettings(f.Data(state)));
        var other = Path.Combine(f.Folder, "other");
        var fresh = await f.Install(first, f.Installation(other));
        var invalid = Path.Combine(f.Folder, "invalid");
        Directory.CreateDirectory(invalid);
        File.WriteAllText(Path.Combine(invalid, "gifts-a.json"), "[1]");
        // A settings folder whose gifts-a.json holds [1] is refused as invalid data, so imports
        // check file contents and not just file names.
        Assert.Throws<InvalidDataException>(() => f.Installation(other).ImportSettings(invalid));
        f.Installation(other).ImportFromInstallation(f.Installation());
        var imported = f.Installation(other).ReadState()!;
        Assert.Equal(fresh.Active.ReleaseId, imported.Active.ReleaseId);
        // The import keeps the installed release but switches to a new data id whose folder holds
        // the copied panel.json.
        Assert.NotEqual(fresh.Active.DataId, imported.Active.DataId);
        Assert.Equal("{\"theme\":1}", File.ReadAllText(Path.Combine(f.Data(imported, other), "panel.json")));
        // A second import does not throw the way ImportSettings does on non-empty settings; it
        // leaves the state exactly as it was.
        f.Installation(other).ImportFromInstallation(f.Installation());
        Assert.Equal(imported, f.Installation(other).ReadState());
    }

    [Fact]
    public async Task PruningRemovesOnlyVersionsOutsideActiveAndPrevious()
    {
        using var f = new Fixture();
        var first = f.Publish(1, ("Velvizo.exe", "client 1"));
        await f.Install(first);
        await f.Install(f.Publish(2, ("Velvizo.exe", "client 2")));
        var state = await f.Install(f.Publish(3, ("Velvizo.exe", "client 3")));
        // After three installs, only two version folders remain: one for Active and one for
        // Previous.
        Assert.Equal(2, Directory.GetDirectories(Path.Combine(f.Root, "versions")).Length);
        var spare = Path.Combine(f.Folder, "spare");
        await f.Install(first, f.Installation(spare));
        // Restore copies release 1's version folder from a separate complete install at spare,
        // which puts back a version that is obsolete but intact.
        void Restore() => Fixture.CopyTree(Path.Combine(spare, "versions", first.Id), Path.Combine(f.Root, "versions", first.Id));
        Restore();
        File.WriteAllText(Path.Combine(f.AppFolder(first.Id), "notes.txt"), "mine");
        f.Installation().PruneObsoletePrograms();
        // A version folder holding a file outside its manifest is not deleted: pruning removes the
        // release's own files and leaves only notes.txt.
        Assert.Equal(["notes.txt"], Directory.EnumerateFiles(f.AppFolder(first.Id)).Select(Path.GetFileName));
        Directory.Delete(Path.Combine(f.Root, "versions", first.Id), true);
        Restore();
        // Without the foreign file, the obsolete version is removed completely and the returned
        // count is positive.
        Assert.True(f.Installation().PruneObsoletePrograms() > 0);
        Assert.False(Directory.Exists(Path.Combine(f.Root, "versions", first.Id)));
        // The client's cleanup after an upgrade runs once per data folder, from the active app folder only.
        Restore();
        // The lock file is created in the active data folder before the client-side cleanup is
        // called.
        File.WriteAllText(Path.Combine(f.Data(state), "client.lock"), "");
        using var check = new InstalledUpdateCheck(f.Trust(), "https://updates.vendor.example/v1/subscriber/windows-x64/latest");
        Assert.Equal(0, check.FinishUpgradeCleanup(f.AppFolder(state.Previous!.ReleaseId)));
        Assert.True(check.FinishUpgradeCleanup(f.AppFolder(state.Active.ReleaseId)) > 0);
        Restore();
        // After the first successful run, a call from the same active folder does nothing, and the
        // restored obsolete version survives.
        Assert.Equal(0, check.FinishUpgradeCleanup(f.AppFolder(state.Active.ReleaseId)));
        Assert.True(Directory.Exists(Path.Combine(f.Root, "versions", first.Id)));
    }

    [Fact]
    public async Task UninstallKeepsOrDeletesSettingsAndRefusesUnknownFiles()
    {
        using var f = new Fixture();
        var release = f.Publish(1, ("Velvizo.exe", "client"));
        var state = await f.Install(release);
        File.WriteAllText(Path.Combine(f.Data(state), "panel.json"), "{}");
        File.WriteAllText(Path.Combine(f.AppFolder(release.Id), "plugin.dll"), "x");
        // An unknown plugin.dll in the app folder makes Uninstall fail with IOException, and the
        // state is left untouched.
        Assert.Throws<IOException>(() => f.Installation().Uninstall());
        Assert.Equal(state, f.Installation().ReadState());
        File.Delete(Path.Combine(f.AppFolder(release.Id), "plugin.dll"));
        // By default Uninstall keeps settings: the state and versions are gone, but panel.json
        // survives in the old data folder.
        var kept = f.Installation().Uninstall();
        Assert.True(kept.SettingsKept);
        Assert.Null(f.Installation().ReadState());
        Assert.False(Directory.Exists(Path.Combine(f.Root, "versions")));
        Assert.True(File.Exists(Path.Combine(f.Data(state), "panel.json")));
        // After an uninstall that kept settings, a manifest re-signed with a different version
        // string is refused, while the unchanged release on the next line reinstalls and finds
        // panel.json again.
        await Assert.ThrowsAsync<InvalidDataException>(() => f.Installation().InstallAsync(f.Sign(release.Manifest with { Version = "1.1-other" }), f.Package(1)));
        var reinstalled = await f.Install(release);
        Assert.True(File.Exists(Path.Combine(f.Data(reinstalled), "panel.json")));
        var deleted = f.Installation().Uninstall(deleteSettings: true);
        Assert.False(deleted.SettingsKept);
        // Uninstalling with deleteSettings removes the data folder and retained-installation.json
        // as well.
        Assert.False(Directory.Exists(Path.Combine(f.Root, "data")));
        Assert.False(File.Exists(Path.Combine(f.Root, "retained-installation.json")));
    }

    [Fact]
    public async Task LaunchPreparationVerifiesTheActiveVersionAndPassesItsData()
    {
        using var f = new Fixture();
        var release = f.Publish(1, ("Velvizo.exe", "client"));
        var state = await f.Install(release);
        // The second argument asks for verification; with false on the last line, the launch is
        // prepared even though the exe was altered.
        var start = await f.Installation().PrepareLaunchAsync(CancellationToken.None, true);
        Assert.Equal(Path.Combine(f.AppFolder(release.Id), "Velvizo.exe"), start.FileName);
        Assert.Equal(f.AppFolder(release.Id), start.WorkingDirectory);
        Assert.False(start.UseShellExecute);
        // The child process receives its data folder, the time verification took, and the launcher
        // start time through environment variables.
        Assert.Equal(f.Data(state), start.Environment[ReleaseInstallation.DataEnvironmentVariable]);
        Assert.True(long.Parse(start.Environment[ReleaseInstallation.VerificationMsVariable]!) >= 0);
        // The start time is passed as DateTime ticks in UTC, parsed here as a long and required
        // not to lie in the future.
        Assert.True(new DateTime(long.Parse(start.Environment[ReleaseInstallation.LauncherStartUtcVariable]!)) <= DateTime.UtcNow);
        File.AppendAllText(Path.Combine(f.AppFolder(release.Id), "Velvizo.exe"), "!");
        await Assert.ThrowsAsync<InvalidDataException>(() => f.Installation().PrepareLaunchAsync(CancellationToken.None, true));
        await f.Installation().PrepareLaunchAsync(CancellationToken.None, false);
    }
}
