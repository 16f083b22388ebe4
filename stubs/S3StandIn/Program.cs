// Stand-in for the S3 firmware store that S3ClientService reads through the AWS S3 client: a small
// HTTP server on 127.0.0.1 that answers path-style GET object requests (/bucket/key) with the file
// <folder>/<bucket>/<key>, and 404 NoSuchKey when there is none. The folder is named by --folder
// or the S3_STANDIN_FOLDER setting (environment). Requests are not authenticated.
//
// Usage: S3StandIn --folder <dir> [--port 9000]
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace S3StandIn;

public static class Program
{
    public static async Task Main(string[] args)
    {
        string folder = Environment.GetEnvironmentVariable("S3_STANDIN_FOLDER") ?? ".";
        int port = 9000;
        for (int i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "--folder") folder = args[++i];
            else if (args[i] == "--port") port = int.Parse(args[++i]);
        }
        using var server = new ObjectStore(folder, port);
        Console.WriteLine($"S3 stand-in serving {Path.GetFullPath(folder)} on http://127.0.0.1:{port}/");
        await server.RunAsync(CancellationToken.None);
    }
}

public sealed class ObjectStore : IDisposable
{
    private readonly string _folder;
    private readonly HttpListener _listener = new();

    public ObjectStore(string folder, int port)
    {
        _folder = Path.GetFullPath(folder);
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
    }

    public async Task RunAsync(CancellationToken token)
    {
        using var registration = token.Register(() => _listener.Stop());
        while (!token.IsCancellationRequested)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (token.IsCancellationRequested || !_listener.IsListening)
            {
                return;
            }
            _ = Task.Run(() => Answer(context));
        }
    }

    private void Answer(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            var key = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath.TrimStart('/'));
            var path = Path.GetFullPath(Path.Combine(_folder, key));
            bool inside = path.StartsWith(_folder + Path.DirectorySeparatorChar);
            // Only GET and HEAD are served here: a PUT or DELETE on an object, which S3 accepts,
            // gets 404 NoSuchKey like a missing key.
            if (context.Request.HttpMethod is not ("GET" or "HEAD") || !inside || !File.Exists(path))
            {
                var error = Encoding.UTF8.GetBytes(
                    $"<?xml version=\"1.0\" encoding=\"UTF-8\"?><Error><Code>NoSuchKey</Code><Message>The specified key does not exist.</Message><Key>{WebUtility.HtmlEncode(key)}</Key></Error>");
                response.StatusCode = 404;
                response.ContentType = "application/xml";
                response.ContentLength64 = error.Length;
                response.OutputStream.Write(error);
                Console.WriteLine($"{context.Request.HttpMethod} /{key}: 404");
                return;
            }

            // Range and conditional headers (If-None-Match, If-Modified-Since) are ignored, so the
            // whole object always comes back with 200 where S3 would answer 206 or 304.
            var content = File.ReadAllBytes(path);
            response.StatusCode = 200;
            response.ContentType = "application/octet-stream";
            response.AddHeader("ETag", "\"" + Convert.ToHexString(MD5.HashData(content)).ToLowerInvariant() + "\"");
            response.AddHeader("Last-Modified", File.GetLastWriteTimeUtc(path).ToString("R"));
            response.ContentLength64 = content.Length;
            if (context.Request.HttpMethod == "GET")
            {
                response.OutputStream.Write(content);
            }
            Console.WriteLine($"{context.Request.HttpMethod} /{key}: {content.Length} bytes");
        }
        finally
        {
            response.Close();
        }
    }

    public void Dispose()
    {
        if (_listener.IsListening)
        {
            _listener.Stop();
        }
        _listener.Close();
    }
}
