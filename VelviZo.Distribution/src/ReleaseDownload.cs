using System.Net.Http;
using System.Security.Cryptography;

namespace VelviZo.Distribution;

/// <summary>Reads the signed release that a feed offers and downloads its package.</summary>
public sealed class ReleaseDownload(ReleaseTrust trust, string feed, HttpMessageHandler? handler) : IDisposable
{
    private readonly HttpClient http = handler is null ? new() : new(handler);

    public async Task<VerifiedRelease> CheckAsync(CancellationToken stop = default)
    {
        if (!trust.AllowsFeed(feed)) throw new IOException("Канал обновлений не настроен.");
        using var response = await http.GetAsync(feed, HttpCompletionOption.ResponseHeadersRead, stop).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        using var body = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        using var envelope = new MemoryStream();
        await CopyBoundedAsync(body, envelope, 16_000_000, null, stop).ConfigureAwait(false);
        return trust.Verify(envelope.ToArray(), requireCurrent: true);
    }

    /// <summary>Downloads the release's package into folder/client.zip, bound to its signed size and SHA-256.</summary>
    public async Task<string> DownloadAsync(VerifiedRelease release, string folder, IProgress<ReleaseProgress>? progress = null, CancellationToken stop = default)
    {
        var manifest = release.Manifest;
        var path = Path.Combine(folder, "client.zip");
        ReleaseInstallation.NoLinks(path);
        progress?.Report(new("origin", 0, 0));
        using var response = await http.GetAsync(manifest.PackageUrl, HttpCompletionOption.ResponseHeadersRead, stop).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        using (var body = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
        using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
        {
            await CopyBoundedAsync(body, output, manifest.PackageBytes, progress, stop).ConfigureAwait(false);
            output.Position = 0;
            if (output.Length != manifest.PackageBytes || Convert.ToHexString(SHA256.HashData(output)).ToLowerInvariant() != manifest.PackageSha256)
                throw new InvalidDataException("Package size or SHA-256 mismatch");
        }
        return path;
    }

    private static async Task CopyBoundedAsync(Stream input, Stream output, long limit, IProgress<ReleaseProgress>? progress, CancellationToken stop)
    {
        var buffer = new byte[81920];
        long total = 0;
        int count;
        while ((count = await input.ReadAsync(buffer, 0, buffer.Length, stop).ConfigureAwait(false)) > 0)
        {
            if ((total += count) > limit) throw new InvalidDataException("Download exceeds its signed size");
            await output.WriteAsync(buffer, 0, count, stop).ConfigureAwait(false);
            progress?.Report(new("download", total, limit));
        }
    }

    public void Dispose() => http.Dispose();
}
