// STAND-IN for the product's website, which these machines cannot reach. It serves what the app
// asks of the site and nothing more:
//   GET  /api/version         the manifest file, with its "download" pointed at this server and its
//                             "sha256" computed from the installer file it names (beside the manifest);
//   GET  /download/<name>     that installer file;
//   POST /api/activate        always a refusal: this stand-in never grants a licence.
// Start: dotnet run --project stubs/SiteStandIn -- <manifest.json> [port]   (listens on 127.0.0.1)
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace PostgresBackup.Stubs;

public sealed class SiteStandIn : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _manifestPath;

    public SiteStandIn(string manifestPath, int port)
    {
        _manifestPath = Path.GetFullPath(manifestPath);
        Url = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    /// <summary>The address to put in POSTGRESBACKUP_SITE_URL.</summary>
    public string Url { get; }

    public static void Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: SiteStandIn <manifest.json> [port]");
            Environment.Exit(2);
        }
        using var site = new SiteStandIn(args[0], args.Length > 1 ? int.Parse(args[1]) : 8765);
        Console.WriteLine($"Site stand-in on {site.Url}; set POSTGRESBACKUP_SITE_URL={site.Url}. Ctrl+C stops it.");
        Thread.Sleep(Timeout.Infinite);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            try { Answer(context); }
            catch (Exception ex) { Send(context.Response, 500, "text/plain", Encoding.UTF8.GetBytes(ex.Message)); }
        }
    }

    private void Answer(HttpListenerContext context)
    {
        var request = context.Request;
        var path = request.Url!.AbsolutePath;
        var folder = Path.GetDirectoryName(_manifestPath)!;
        if (request.HttpMethod == "GET" && path == "/api/version")
        {
            var manifest = JsonNode.Parse(File.ReadAllText(_manifestPath))!.AsObject();
            var name = Path.GetFileName(manifest["download"]?.GetValue<string>() ?? string.Empty);
            var installer = Path.Combine(folder, name);
            if (name.Length > 0 && File.Exists(installer))
            {
                manifest["download"] = $"{Url}/download/{Uri.EscapeDataString(name)}";
                manifest["sha256"] = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(installer))).ToLowerInvariant();
            }
            Send(context.Response, 200, "application/json", Encoding.UTF8.GetBytes(manifest.ToJsonString()));
        }
        else if (request.HttpMethod == "GET" && path.StartsWith("/download/", StringComparison.Ordinal)
                 && Path.Combine(folder, Path.GetFileName(Uri.UnescapeDataString(path))) is var file && File.Exists(file))
        {
            Send(context.Response, 200, "application/octet-stream", File.ReadAllBytes(file));
        }
        else if (request.HttpMethod == "POST" && path == "/api/activate")
        {
            Send(context.Response, 403, "application/json",
                Encoding.UTF8.GetBytes("""{"ok":false,"message":"This license code was not accepted."}"""));
        }
        else
        {
            Send(context.Response, 404, "text/plain", Encoding.UTF8.GetBytes("Not found."));
        }
    }

    private static void Send(HttpListenerResponse response, int status, string type, byte[] body)
    {
        response.StatusCode = status;
        response.ContentType = type;
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body);
        response.Close();
    }

    public void Dispose() => _listener.Close();
}
