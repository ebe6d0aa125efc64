using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Text.Json;

namespace VelviZo.Distribution;

/// <summary>The publisher keys of one channel, and the rules a signed release must meet.</summary>
public sealed class ReleaseTrust(ReleaseKey[] keys, string channel, Func<DateTimeOffset>? clock)
{
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    public static T Parse<T>(byte[] json) => JsonSerializer.Deserialize<T>(json, Web) ?? throw new InvalidDataException("Empty JSON document");

    public static bool Hex(string? value, int length) =>
        value is not null && value.Length == length && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    public static bool SafePath(string? path) =>
        path is { Length: > 0 } && !path.Any(c => c is '\\' or ':' || char.IsControl(c)) &&
        path.Split('/').All(segment => segment is not ("" or "." or ".."));

    public bool Configured => keys.Any(Usable);

    public bool AllowsFeed(string url) =>
        keys.Where(Usable).Any(key => key.Origins.Any(origin => url.StartsWith(origin + "/", StringComparison.Ordinal)));

    private bool Usable(ReleaseKey key) => !key.Revoked && key.Channel == channel;

    public VerifiedRelease Verify(byte[] envelope, bool requireCurrent)
    {
        var signed = Parse<ReleaseEnvelope>(envelope);
        var key = keys.FirstOrDefault(k => k.Id == signed.KeyId) ?? throw new InvalidDataException("Unknown release key");
        if (!Usable(key)) throw new InvalidDataException("Release key is revoked or belongs to another channel");
        var payload = Convert.FromBase64String(signed.Payload ?? "");
        using (var rsa = PublicKey(Convert.FromBase64String(key.PublicKeySpki)))
            if (!rsa.VerifyData(TranscriptEnvelope.Transcript(signed.KeyId, payload), Convert.FromBase64String(signed.Signature ?? ""), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                throw new CryptographicException("Invalid release signature");
        var manifest = Parse<ReleaseManifest>(payload);
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (manifest.Format != 1 || manifest.Product != "VelviZo" || manifest.Channel != channel || manifest.Platform != "windows-x64" ||
            !key.Origins.Contains(manifest.Origin) || manifest.PackageUrl?.StartsWith(manifest.Origin + "/", StringComparison.Ordinal) != true ||
            !Hex(manifest.PackageSha256, 64) || manifest.PackageBytes <= 0 || manifest.Files is null ||
            !manifest.Files.All(file => SafePath(file.Path) && names.Add(file.Path) && Hex(file.Sha256, 64) && file.Bytes >= 0))
            throw new InvalidDataException("Release manifest is invalid");
        var now = clock?.Invoke() ?? DateTimeOffset.UtcNow;
        if (requireCurrent && (manifest.IssuedAt > now || now >= manifest.ExpiresAt)) throw new InvalidDataException("Release is not current");
        return new(TranscriptEnvelope.ReleaseId(envelope), manifest, envelope);
    }

    /// <summary>Reads a DER SubjectPublicKeyInfo holding an RSA key.</summary>
    private static RSA PublicKey(byte[] spki)
    {
        var info = new AsnReader(spki, AsnEncodingRules.DER).ReadSequence();
        info.ReadSequence();
        var key = new AsnReader(info.ReadBitString(out _), AsnEncodingRules.DER).ReadSequence();
        var rsa = RSA.Create();
        rsa.ImportParameters(new RSAParameters
        {
            Modulus = key.ReadIntegerBytes().ToArray().SkipWhile(b => b == 0).ToArray(),
            Exponent = key.ReadIntegerBytes().ToArray(),
        });
        return rsa;
    }
}
