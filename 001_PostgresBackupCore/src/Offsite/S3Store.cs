/*
 * Uploads backup files to an S3 bucket and deletes them from it. Every request goes through
 * SendAsync, which builds the path-style address, hashes the body and signs the method, path,
 * sorted query and three headers with AwsSigV4. A file that fits in one chunk goes up in a single
 * PUT. A larger file opens a multipart upload, sends each filled buffer as a numbered part, keeps
 * each part's ETag and then posts the completion list; if any step after the start throws, the
 * upload is aborted.
 */
using System.Xml.Linq;
using PostgresBackup.Core.Models;

namespace PostgresBackup.Core.Offsite;

/// <summary>
/// An S3 bucket, at Amazon or any S3-compatible provider, spoken to over the REST API with
/// <see cref="AwsSigV4"/> and path-style addresses (endpoint/bucket/key), which every provider
/// answers. Files larger than one chunk go up as a multipart upload.
/// </summary>
public sealed class S3Store : IOffsiteStore
{
    private readonly OffsiteTarget _target;
    private readonly Uri _endpoint;

    public S3Store(OffsiteTarget target)
    {
        _target = target;
        var endpoint = string.IsNullOrWhiteSpace(target.S3Endpoint)
            ? $"https://s3.{target.S3Region.Trim()}.amazonaws.com"
            : target.S3Endpoint.Trim().TrimEnd('/');
        if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var uri))
            throw new OffsiteException($"'{target.S3Endpoint}' is not an endpoint address.");
        _endpoint = uri;
    }

    public async Task UploadAsync(string localFile, string name, IProgress<long>? bytesSent, CancellationToken ct)
    {
        var size = new FileInfo(localFile).Length;
        var chunk = OffsiteStores.ChunkSize(size);
        // The whole file is read into memory, and progress is reported once, after the PUT
        // returns.
        if (size <= chunk)
        {
            var body = await File.ReadAllBytesAsync(localFile, ct).ConfigureAwait(false);
            using var _ = await SendAsync(HttpMethod.Put, name, new(), body, body.Length, ct).ConfigureAwait(false);
            bytesSent?.Report(size);
            return;
        }

        string uploadId;
        // The "uploads" key has an empty value and is sent as "uploads=". UploadId is looked up by
        // local name, so the reply's XML namespace doesn't matter.
        using (var started = await SendAsync(HttpMethod.Post, name, new() { ["uploads"] = "" }, null, 0, ct).ConfigureAwait(false))
        {
            var xml = XElement.Parse(await started.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            uploadId = xml.Descendants().FirstOrDefault(e => e.Name.LocalName == "UploadId")?.Value
                       ?? throw new OffsiteException("The bucket didn't start the upload.");
        }

        // The abort below needs uploadId, so only failures after the upload has started lead to an
        // abort.
        try
        {
            var parts = new List<(int Number, string ETag)>();
            // One buffer is reused for every part. SendAsync hashes and sends buffer[0..filled]
            // before the next FillAsync overwrites it.
            var buffer = new byte[chunk];
            long sent = 0;
            await using var stream = File.OpenRead(localFile);
            int filled;
            while ((filled = await OffsiteStores.FillAsync(stream, buffer, ct).ConfigureAwait(false)) > 0)
            {
                // Part numbers start at 1 and follow the file order, which the completion list
                // repeats.
                var number = parts.Count + 1;
                using var response = await SendAsync(HttpMethod.Put, name,
                    new() { ["partNumber"] = number.ToString(), ["uploadId"] = uploadId }, buffer, filled, ct).ConfigureAwait(false);
                // A response without an ETag leaves an empty tag in the list.
                parts.Add((number, response.Headers.ETag?.Tag ?? string.Empty));
                sent += filled;
                bytesSent?.Report(sent);
            }

            var complete = new XElement("CompleteMultipartUpload", parts.Select(p =>
                new XElement("Part", new XElement("PartNumber", p.Number), new XElement("ETag", p.ETag))));
            var body = System.Text.Encoding.UTF8.GetBytes(complete.ToString(SaveOptions.DisableFormatting));
            using var done = await SendAsync(HttpMethod.Post, name, new() { ["uploadId"] = uploadId }, body, body.Length, ct).ConfigureAwait(false);
            // S3 may answer 200 and still report a failure in the body.
            var answer = await done.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (answer.Contains("<Error>", StringComparison.Ordinal))
                throw new OffsiteException("The bucket refused to finish the upload: " + answer);
        }
        catch
        {
            // An unfinished multipart upload is billed until aborted.
            try
            {
                // CancellationToken.None lets the abort still be sent when a cancellation caused
                // the failure. An OffsiteException from the abort is dropped, so the original
                // error is the one rethrown.
                using var _ = await SendAsync(HttpMethod.Delete, name, new() { ["uploadId"] = uploadId }, null, 0, CancellationToken.None).ConfigureAwait(false);
            }
            catch (OffsiteException) { }
            throw;
        }
    }

    /// <summary>S3 answers a delete of a missing key with success, so nothing special is needed.</summary>
    public async Task DeleteAsync(string name, CancellationToken ct)
    {
        using var _ = await SendAsync(HttpMethod.Delete, name, new(), null, 0, ct).ConfigureAwait(false);
    }

    /// <summary>One signed request; a refusal, a network error or a time-out becomes an <see cref="OffsiteException"/>.</summary>
    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string key, Dictionary<string, string> query,
        byte[]? body, int length, CancellationToken ct)
    {
        // The same path feeds both the URI and the signature, so the two always agree on the
        // encoding.
        var path = "/" + AwsSigV4.Encode(_target.S3Bucket.Trim()) + "/" + AwsSigV4.EncodePath(key);
        // Keys are sorted ordinally for the signature, so {uploadId, partNumber} becomes
        // "partNumber=3&uploadId=…" in both the URI and the signature.
        var queryText = string.Join("&", query.OrderBy(q => q.Key, StringComparer.Ordinal)
            .Select(q => AwsSigV4.Encode(q.Key) + "=" + AwsSigV4.Encode(q.Value)));
        var uri = new Uri(_endpoint, path + (queryText.Length == 0 ? "" : "?" + queryText));
        var now = DateTime.UtcNow;
        // Only the first length bytes are hashed, which matches the content attached below.
        var payloadHash = body is null ? AwsSigV4.EmptyPayloadHash : AwsSigV4.PayloadHash(body.AsSpan(0, length));
        var headers = new Dictionary<string, string>
        {
            ["host"] = uri.IsDefaultPort ? uri.Host : uri.Authority,
            ["x-amz-content-sha256"] = payloadHash,
            ["x-amz-date"] = AwsSigV4.AmzDate(now),
        };

        using var request = new HttpRequestMessage(method, uri);
        request.Headers.TryAddWithoutValidation("x-amz-content-sha256", payloadHash);
        request.Headers.TryAddWithoutValidation("x-amz-date", headers["x-amz-date"]);
        // The same timestamp feeds x-amz-date and the signature.
        request.Headers.TryAddWithoutValidation("Authorization", AwsSigV4.Authorization(method.Method, path, query, headers,
            payloadHash, _target.S3AccessKeyId.Trim(), _target.S3SecretAccessKey.Trim(), _target.S3Region.Trim(), now));
        if (body is not null) request.Content = new ByteArrayContent(body, 0, length);

        return await OffsiteStores.SendAsync(request, ct).ConfigureAwait(false);
    }
}
