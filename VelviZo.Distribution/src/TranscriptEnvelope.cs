using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;

namespace VelviZo.Distribution;

public enum ReleaseTransferStage { Preparing, Downloading, Extracting, Verifying, Staging, Applying, CleaningUp }
public sealed record ReleaseTransferProgress(ReleaseTransferStage Stage, long ReceivedBytes, long TotalBytes);

/// <summary>The signed transcript of an envelope and the release id of its exact bytes.</summary>
internal static class TranscriptEnvelope
{
    private static readonly byte[] Domain = System.Text.Encoding.ASCII.GetBytes("VelviZo.ReleaseEnvelope.v1");

    /// <summary>Three fields, each a 4-byte big-endian length followed by its bytes.</summary>
    public static byte[] Transcript(string keyId, byte[] payload)
    {
        byte[][] fields = [Domain, System.Text.Encoding.UTF8.GetBytes(keyId), payload];
        var transcript = new byte[fields.Sum(field => 4 + field.Length)];
        var offset = 0;
        foreach (var field in fields)
        {
            BinaryPrimitives.WriteInt32BigEndian(transcript.AsSpan(offset), field.Length);
            field.CopyTo(transcript, offset + 4);
            offset += 4 + field.Length;
        }
        return transcript;
    }

    public static string ReleaseId(byte[] envelope) => Convert.ToHexString(SHA256.HashData(envelope)).ToLowerInvariant();
}
