using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;

namespace VelviZo.Distribution;

public enum ReleaseTransferStage { Preparing, Downloading, Extracting, Verifying, Staging, Applying, CleaningUp }
public sealed record ReleaseTransferProgress(ReleaseTransferStage Stage, long ReceivedBytes, long TotalBytes);
