// Stand-in for the publisher's release pipeline: it makes a signing key and its keys file, packs an
// app folder into client.zip, signs release.json and lays out the feed tree that stubs/update-server
// serves. It writes the release formats of DESIGN §2; the library knows nothing about it.
using System.Formats.Asn1;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VelviZo.Distribution;

namespace VelviZo.Publisher;

public static class ReleasePublisher
{
    public const string FeedPath = "v1/subscriber/windows-x64/latest";
    static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public static int Main(string[] args)
    {
        switch (args)
        {
            case ["keys", var directory, _, ..]:
                CreateKeys(directory, args.Skip(2).ToArray());
                Console.WriteLine(Path.Combine(directory, "keys.json"));
                return 0;
            case ["release", var keys, var app, var output, var sequence, var version]:
                Console.WriteLine(Publish(keys, app, output, long.Parse(sequence), version).Id);
                return 0;
            default:
                Console.Error.WriteLine("usage: ReleasePublisher keys KEYDIR ORIGIN...\n       ReleasePublisher release KEYDIR APPDIR OUTDIR SEQUENCE VERSION");
                return 2;
        }
    }

    /// <summary>Writes KEYDIR/signing-key.xml (private) and KEYDIR/keys.json (the public keys file).</summary>
    public static ReleaseKey CreateKeys(string directory, string[] origins, string id = "k1")
    {
        using var rsa = new RSACryptoServiceProvider(2048);
        var parameters = rsa.ExportParameters(false);
        var writer = new AsnWriter(AsnEncodingRules.DER);
        using (writer.PushSequence())
        {
            using (writer.PushSequence()) { writer.WriteObjectIdentifier("1.2.840.113549.1.1.1"); writer.WriteNull(); }
            var key = new AsnWriter(AsnEncodingRules.DER);
            using (key.PushSequence()) { key.WriteIntegerUnsigned(parameters.Modulus); key.WriteIntegerUnsigned(parameters.Exponent); }
            writer.WriteBitString(key.Encode());
        }
        var published = new ReleaseKey(id, "subscriber", Convert.ToBase64String(writer.Encode()), origins);
        Directory.CreateDirectory(directory);
        File.WriteAllText(Path.Combine(directory, "signing-key.xml"), rsa.ToXmlString(true));
        File.WriteAllBytes(Path.Combine(directory, "keys.json"), JsonSerializer.SerializeToUtf8Bytes(new[] { published }, Web));
        return published;
    }

    /// <summary>Packs APPDIR into OUTDIR/client.zip, signs OUTDIR/release.json and lays out OUTDIR/feed.</summary>
    public static VerifiedRelease Publish(string keyDirectory, string appDirectory, string output, long sequence, string version)
    {
        var key = JsonSerializer.Deserialize<ReleaseKey[]>(File.ReadAllBytes(Path.Combine(keyDirectory, "keys.json")), Web)![0];
        Directory.CreateDirectory(output);
        var package = Path.Combine(output, "client.zip");
        File.Delete(package);
        var files = new List<ReleaseFile>();
        using (var archive = ZipFile.Open(package, ZipArchiveMode.Create))
            foreach (var file in Directory.EnumerateFiles(appDirectory, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                var name = Path.GetRelativePath(appDirectory, file).Replace('\\', '/');
                archive.CreateEntryFromFile(file, name);
                files.Add(new(name, new FileInfo(file).Length, Sha256(File.ReadAllBytes(file))));
            }
        var origin = key.Origins[0];
        var packagePath = $"v1/subscriber/windows-x64/packages/{sequence}/client.zip";
        var now = DateTimeOffset.UtcNow;
        var manifest = new ReleaseManifest(1, "VelviZo", "subscriber", "windows-x64", "standard", sequence, version, "local",
            now.AddMinutes(-5), now.AddDays(30), 1, "direct", origin, origin + "/" + packagePath,
            new FileInfo(package).Length, Sha256(File.ReadAllBytes(package)), files.ToArray());
        var envelope = Sign(keyDirectory, key.Id, JsonSerializer.SerializeToUtf8Bytes(manifest, Web));
        File.WriteAllBytes(Path.Combine(output, "release.json"), envelope);
        var feed = Path.Combine(output, "feed");
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(feed, packagePath))!);
        File.Copy(package, Path.Combine(feed, packagePath), true);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(feed, FeedPath))!);
        File.WriteAllBytes(Path.Combine(feed, FeedPath), envelope);
        return new(Sha256(envelope), manifest, envelope);
    }

    /// <summary>Signs a manifest payload: RSASSA-PKCS1-v1_5 with SHA-256 over the envelope transcript.</summary>
    public static byte[] Sign(string keyDirectory, string keyId, byte[] payload)
    {
        using var rsa = RSA.Create();
        rsa.FromXmlString(File.ReadAllText(Path.Combine(keyDirectory, "signing-key.xml")));
        var transcript = new MemoryStream();
        foreach (var field in new[] { Encoding.ASCII.GetBytes("VelviZo.ReleaseEnvelope.v1"), Encoding.UTF8.GetBytes(keyId), payload })
        {
            transcript.Write([(byte)(field.Length >> 24), (byte)(field.Length >> 16), (byte)(field.Length >> 8), (byte)field.Length], 0, 4);
            transcript.Write(field, 0, field.Length);
        }
        var signature = rsa.SignData(transcript.ToArray(), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return JsonSerializer.SerializeToUtf8Bytes(new ReleaseEnvelope(keyId, Convert.ToBase64String(payload), Convert.ToBase64String(signature)), Web);
    }

    public static string Sha256(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
}
