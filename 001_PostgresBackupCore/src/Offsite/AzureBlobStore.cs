using System.Xml.Linq;
using PostgresBackup.Core.Models;

namespace PostgresBackup.Core.Offsite;

/// <summary>
/// An Azure Blob Storage container reached with its Shared Access Signature URL over the Blob REST
/// API. Small files go up as one block blob; larger ones as blocks and a block list. The SAS is the
/// credential, so it never appears in a message.
/// </summary>
public sealed class AzureBlobStore : IOffsiteStore
{
    private const string ApiVersion = "2021-08-06";
    private readonly string _container;
    private readonly string _sas;

    public AzureBlobStore(OffsiteTarget target)
    {
        _container = target.AzureContainerBase;
        var url = target.AzureContainerSasUrl.Trim();
        var q = url.IndexOf('?');
        _sas = q < 0 ? string.Empty : url[(q + 1)..];
        if (!Uri.TryCreate(_container, UriKind.Absolute, out _) || _sas.Length == 0)
            throw new OffsiteException("The container address must be its whole SAS URL, including the part after '?'.");
    }

    public async Task UploadAsync(string localFile, string name, IProgress<long>? bytesSent, CancellationToken ct)
    {
        var size = new FileInfo(localFile).Length;
        var chunk = OffsiteStores.ChunkSize(size);
        if (size <= chunk)
        {
            var body = await File.ReadAllBytesAsync(localFile, ct).ConfigureAwait(false);
            using var _ = await SendAsync(HttpMethod.Put, name, "", new ByteArrayContent(body), ct, blockBlob: true).ConfigureAwait(false);
            bytesSent?.Report(size);
            return;
        }

        var ids = new List<string>();
        var buffer = new byte[chunk];
        long sent = 0;
        await using (var stream = File.OpenRead(localFile))
        {
            int filled;
            while ((filled = await OffsiteStores.FillAsync(stream, buffer, ct).ConfigureAwait(false)) > 0)
            {
                // Block ids must all have the same length within a blob.
                var id = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes($"block-{ids.Count:D6}"));
                using var _ = await SendAsync(HttpMethod.Put, name, "&comp=block&blockid=" + Uri.EscapeDataString(id),
                    new ByteArrayContent(buffer, 0, filled), ct).ConfigureAwait(false);
                ids.Add(id);
                sent += filled;
                bytesSent?.Report(sent);
            }
        }
        var list = new XElement("BlockList", ids.Select(id => new XElement("Latest", id)));
        using var done = await SendAsync(HttpMethod.Put, name, "&comp=blocklist",
            new StringContent(list.ToString(SaveOptions.DisableFormatting)), ct).ConfigureAwait(false);
    }

    /// <summary>A blob that isn't there counts as deleted.</summary>
    public async Task DeleteAsync(string name, CancellationToken ct)
    {
        using var _ = await SendAsync(HttpMethod.Delete, name, "", null, ct).ConfigureAwait(false);
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string name, string extraQuery, HttpContent? content,
        CancellationToken ct, bool blockBlob = false)
    {
        var uri = new Uri(_container + "/" + AwsSigV4.EncodePath(name) + "?" + _sas + extraQuery);
        using var request = new HttpRequestMessage(method, uri) { Content = content };
        request.Headers.TryAddWithoutValidation("x-ms-version", ApiVersion);
        if (blockBlob) request.Headers.TryAddWithoutValidation("x-ms-blob-type", "BlockBlob");

        return await OffsiteStores.SendAsync(request, ct).ConfigureAwait(false);
    }
}
