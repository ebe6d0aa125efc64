/*
 * Checks that ReleaseTrust accepts a signed, current release of its channel and refuses other
 * keys, channels, dates, forged payloads and manifests that break its rules. It also covers the
 * feed origins trust allows, the Configured flag, and the Hex and SafePath helpers.
 */
using System.Security.Cryptography;
using System.Text.Json;
using VelviZo.Distribution;
using Xunit;

namespace VelviZo.Tests;

public class TrustTests
{
    [Fact]
    public void VerifyAcceptsASignedCurrentReleaseOfTheChannel()
    {
        using var f = new Fixture();
        var release = f.Publish(1, ("Velvizo.exe", "client"), ("lib/core.dll", "core"));
        var verified = f.Trust().Verify(release.Envelope, requireCurrent: true);
        Assert.Equal(release.Id, verified.Id);
        // The verified Id is the lowercase hex SHA-256 of the raw envelope bytes.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(release.Envelope)).ToLowerInvariant(), verified.Id);
        // The paths are sorted in descending order only so the comparison does not depend on
        // manifest order.
        Assert.Equal(["Velvizo.exe", "lib/core.dll"], verified.Manifest.Files.Select(file => file.Path).OrderByDescending(p => p));
    }

    [Fact]
    public void VerifyRefusesKeysSignaturesDatesAndManifestsOutsideTheRules()
    {
        using var f = new Fixture();
        var release = f.Publish(1, ("Velvizo.exe", "client"));
        var manifest = release.Manifest;
        void Refused(ReleaseTrust trust, byte[] envelope, bool requireCurrent = true) =>
            Assert.True(ReleaseInstallation.IsVersionDamage(Record.Exception(() => trust.Verify(envelope, requireCurrent))));
        // The cases are a revoked key, another channel, an unknown key id, a clock 31 days later
        // and a clock one day earlier.
        Refused(new([f.Key with { Revoked = true }], "subscriber", null), release.Envelope);
        Refused(new([f.Key], "beta", null), release.Envelope);
        Refused(new([f.Key with { Id = "k2" }], "subscriber", null), release.Envelope);
        Refused(f.Trust(() => DateTimeOffset.UtcNow.AddDays(31)), release.Envelope);
        Refused(f.Trust(() => DateTimeOffset.UtcNow.AddDays(-1)), release.Envelope);
        // With requireCurrent false, the same release is accepted even on the clock that is 31
        // days later.
        f.Trust(() => DateTimeOffset.UtcNow.AddDays(31)).Verify(release.Envelope, requireCurrent: false);
        // Another payload under the original signature.
        var signed = JsonSerializer.Deserialize<ReleaseEnvelope>(release.Envelope, new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        var other = JsonSerializer.Deserialize<ReleaseEnvelope>(f.Sign(manifest with { Version = "9" }), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        // Putting another signed payload under the original signature fails with
        // CryptographicException.
        Assert.IsType<CryptographicException>(Record.Exception(() => f.Trust().Verify(JsonSerializer.SerializeToUtf8Bytes(signed with { Payload = other.Payload }), false)));
        var file = manifest.Files[0];
        // Each manifest breaks one rule and is signed with the valid key, so only that rule can
        // cause the refusal.
        foreach (var broken in new[]
        {
            manifest with { Product = "Other" }, manifest with { Channel = "beta" }, manifest with { Platform = "linux-x64" }, manifest with { Format = 2 },
            manifest with { Origin = "https://mirror.example", PackageUrl = "https://mirror.example/client.zip" },
            manifest with { PackageUrl = "https://updates.vendor.example.evil/client.zip" }, manifest with { PackageSha256 = "ABC" }, manifest with { PackageBytes = 0 },
            manifest with { Files = [file with { Path = "../Velvizo.exe" }] }, manifest with { Files = [file with { Path = @"app\Velvizo.exe" }] },
            manifest with { Files = [file with { Path = "a//b" }] }, manifest with { Files = [file, file with { Path = "VELVIZO.EXE" }] },
            manifest with { Files = [file with { Sha256 = file.Sha256.ToUpperInvariant() }] }, manifest with { Files = [file with { Bytes = -1 }] },
        })
            Refused(f.Trust(), f.Sign(broken), false);
    }

    [Fact]
    public void FeedsAndConfigurationFollowTheUsableKeysOfTheChannel()
    {
        // The fixture is given two origins, and the feed under the second one is allowed.
        using var f = new Fixture("https://updates.vendor.example", "https://updates.example");
        Assert.True(f.Trust().Configured);
        Assert.True(f.Trust().AllowsFeed("https://updates.example/v1/subscriber/windows-x64/latest"));
        Assert.False(f.Trust().AllowsFeed("https://updates.example.evil/v1/latest"));
        // A revoked key allows no feed; a trust for another channel or with no keys is not
        // configured.
        Assert.False(new ReleaseTrust([f.Key with { Revoked = true }], "subscriber", null).AllowsFeed("https://updates.example/v1"));
        Assert.False(new ReleaseTrust([f.Key], "beta", null).Configured);
        Assert.False(new ReleaseTrust([], "subscriber", null).Configured);
        // Hex requires lowercase digits and exactly the given length.
        Assert.True(ReleaseTrust.Hex(new string('a', 64), 64));
        Assert.False(ReleaseTrust.Hex(new string('A', 64), 64));
        Assert.False(ReleaseTrust.Hex(new string('a', 63), 64));
        Assert.True(ReleaseTrust.SafePath("lib/core.dll"));
        // SafePath rejects an empty path, an absolute path, dot segments, a trailing slash, a
        // colon and a tab.
        Assert.All(new[] { "", "/abs", "a/./b", "a/", "c:x", "a\tb" }, path => Assert.False(ReleaseTrust.SafePath(path)));
    }
}
