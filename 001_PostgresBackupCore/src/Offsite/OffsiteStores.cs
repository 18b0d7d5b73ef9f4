using System.IO;
using System.Net.Http;
using System.Xml.Linq;
using PostgresBackup.Core.Models;

namespace PostgresBackup.Core.Offsite;

/// <summary>The part of a copy off this machine that goes to a storage provider.</summary>
public interface IOffsiteStore
{
    /// <summary>Fails with <see cref="OffsiteException"/> rather than anything provider-shaped.</summary>
    Task UploadAsync(string localFile, string name, IProgress<long>? bytesSent, CancellationToken ct);

    /// <summary>Missing objects are not a failure.</summary>
    Task DeleteAsync(string name, CancellationToken ct);
}

/// <summary>A storage provider refused or was unreachable.</summary>
public sealed class OffsiteException : Exception
{
    public OffsiteException(string message) : base(message) { }
}

/// <summary>
/// Where offsite copies live. The providers don't share one API, so each store speaks
/// its own and the rest — what gets copied, thinning, the run report — doesn't know
/// which is underneath.
/// </summary>
public static class OffsiteStores
{
    /// <summary>The one HTTP client every request reuses.</summary>
    internal static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(30) };

    /// <summary>
    /// Bytes per upload chunk: enough that a large copy stays inside S3's 10,000-part
    /// limit, never less than 16 MiB.
    /// </summary>
    public static int ChunkSize(long fileSize)
    {
        const long maxParts = 9000; // under S3's 10,000-part limit, with room to spare
        const int minChunk = 16 * 1024 * 1024;
        // Ceiling division gives the smallest chunk that fits the file into 9000 parts.
        var needed = (fileSize + maxParts - 1) / maxParts;
        // The chunk is rounded up to a whole MiB. Example: 500 GiB needs 59,652,324 bytes per
        // part, which rounds to 57 MiB. 100 GiB needs under 12 MiB and so gets the 16 MiB floor.
        var rounded = (needed + (1 << 20) - 1) / (1 << 20) * (1 << 20);
        return (int)Math.Max(minChunk, rounded);
    }

    /// <summary>The store for a target; throws for a kind it cannot reach.</summary>
    public static IOffsiteStore Create(OffsiteTarget target) => target.Kind switch
    {
        OffsiteKind.Folder => new FolderStore(target.Folder),
        OffsiteKind.S3 => new S3Store(target),
        OffsiteKind.AzureBlob => new AzureBlobStore(target),
        OffsiteKind.Sftp => new SftpStore(target),
        _ => throw new OffsiteException($"Unknown offsite kind '{target.Kind}'."),
    };

    /// <summary>
    /// Fills the buffer unless the stream ends first, so every chunk but the last has
    /// the same size.
    /// </summary>
    internal static async Task<int> FillAsync(Stream stream, byte[] buffer, CancellationToken ct)
    {
        var filled = 0;
        while (filled < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(filled), ct).ConfigureAwait(false);
            // ReadAsync may return fewer bytes than asked, and 0 means the stream has ended. So a
            // short fill only happens on the last chunk.
            if (read == 0) break;
            filled += read;
        }
        return filled;
    }

    /// <summary>
    /// Sends one request with the shared client. A refusal, a network error or a time-out becomes an
    /// <see cref="OffsiteException"/>; a delete of something missing counts as done.
    /// </summary>
    internal static async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var host = request.RequestUri!.Host;
        HttpResponseMessage response;
        try
        {
            response = await Http.SendAsync(request, ct).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            throw new OffsiteException($"Couldn't reach {host}: {ex.Message}");
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new OffsiteException($"{host} didn't answer in time.");
        }

        if (response.IsSuccessStatusCode || (request.Method == HttpMethod.Delete && response.StatusCode == System.Net.HttpStatusCode.NotFound))
            return response;
        using (response)
            throw new OffsiteException(await DescribeErrorAsync(response, ct).ConfigureAwait(false));
    }

    /// <summary>
    /// A short description of a failed response: the XML Code and Message when the body
    /// has them, otherwise the bare status.
    /// </summary>
    internal static async Task<string> DescribeErrorAsync(HttpResponseMessage response, CancellationToken ct)
    {
        // The status is kept as the fallback when the body has no usable Code or Message.
        var status = $"{(int)response.StatusCode} {response.ReasonPhrase}";
        try
        {
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // Only a body starting with '<' is parsed; JSON or plain text falls through to the
            // bare status.
            if (body.Length > 0 && body.TrimStart().StartsWith('<'))
            {
                var doc = XElement.Parse(body);
                // Elements are matched by local name, so any XML namespace on them is ignored.
                var code = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "Code")?.Value;
                var message = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "Message")?.Value;
                if (code is not null || message is not null)
                    return $"{(int)response.StatusCode} {code}{(code is not null && message is not null ? " — " : "")}{message?.Split('\n')[0].Trim()}";
            }
        }
        catch
        {
            // not S3-shaped; the status line is all there is
        }
        return status;
    }
}
