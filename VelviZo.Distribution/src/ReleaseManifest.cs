namespace VelviZo.Distribution;

/// <summary>One file named by a release manifest, with its size and SHA-256 digest.</summary>
public sealed record ReleaseFile(string Path, long Bytes, string Sha256);

/// <summary>The release manifest. It binds a channel and version to the exact package, its
/// digest and the included files.</summary>
public sealed record ReleaseManifest(
    int Format,
    string Product,
    string Channel,
    string Platform,
    string Edition,
    long Sequence,
    string Version,
    string SourceCommit,
    DateTimeOffset IssuedAt,
    DateTimeOffset ExpiresAt,
    int DataProfileVersion,
    string LaunchMode,
    string Origin,
    string PackageUrl,
    long PackageBytes,
    string PackageSha256,
    ReleaseFile[] Files);

/// <summary>A signed envelope wrapping a manifest payload, with the id of the key that signed it.</summary>
public sealed record ReleaseEnvelope(string KeyId, string Payload, string Signature);

/// <summary>A verification key, scoped by channel and the origins allowed to serve it.</summary>
public sealed record ReleaseKey(
    string Id,
    string Channel,
    string PublicKeySpki,
    string[] Origins,
    bool Revoked = false);

/// <summary>Result of verifying and parsing an envelope.</summary>
public sealed record VerifiedRelease(string Id, ReleaseManifest Manifest, byte[] Envelope);
