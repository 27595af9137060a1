/*
 * Serves registered byte arrays over HttpListener on a free loopback port, one task per request.
 * Tests fill Files, ContentTypes, ForcedStatus and NoRanges while the server runs, which is why
 * these are concurrent collections. Tests read Requests afterwards to see which ranges were asked
 * for. Only the bytes=from-to and bytes=from- forms of Range are handled.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace FluxDM.Tests;

/// <summary>
/// A small HTTP server on 127.0.0.1 for the tests: files by path, with or without ranges, forced
/// status codes and a record of the requests.
/// </summary>
internal sealed class TestServer : IDisposable
{
    private readonly HttpListener _listener = new();
    public string BaseUrl { get; }
    public ConcurrentDictionary<string, byte[]> Files { get; } = new();
    public ConcurrentDictionary<string, string> ContentTypes { get; } = new();
    public ConcurrentDictionary<string, int> ForcedStatus { get; } = new();
    public ConcurrentBag<string> NoRanges { get; } = new();
    /// <summary>"path range" for each request.</summary>
    public ConcurrentQueue<string> Requests { get; } = new();
    /// <summary>A pause after each 16 KB written, to keep a transfer going for a while.</summary>
    public int ChunkDelayMs { get; set; }

    public TestServer()
    {
        // Binds port 0 so the system picks a free port, then frees it for HttpListener to take.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = Task.Run(AcceptAsync);
    }

    public string Add(string path, byte[] data, string type = "application/octet-stream")
    {
        Files[path] = data;
        ContentTypes[path] = type;
        return BaseUrl + path;
    }

    public static byte[] RandomBytes(int length)
    {
        var data = new byte[length];
        // Seeding with the length makes the same size always give the same bytes.
        new Random(length).NextBytes(data);
        return data;
    }

    private async Task AcceptAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            // Each request runs on its own task, so parallel ranged connections are served at the
            // same time.
            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            var path = context.Request.Url!.AbsolutePath;
            var range = context.Request.Headers["Range"];
            Requests.Enqueue($"{path} {range}");
            // A forced status wins even when the file exists. For an unknown path, code stays 0
            // and the answer is 404.
            if (ForcedStatus.TryGetValue(path, out var code) || !Files.TryGetValue(path, out var data))
            {
                response.StatusCode = code == 0 ? 404 : code;
                response.Close();
                return;
            }
            // Without a usable Range header the whole file is sent with status 200.
            long from = 0, to = data.Length - 1;
            var ranges = !NoRanges.Contains(path);
            if (ranges) response.AddHeader("Accept-Ranges", "bytes");
            if (ranges && range is not null && range.StartsWith("bytes="))
            {
                // bytes=100-199 gives from 100 and to 199. bytes=100- leaves to at the last byte,
                // and a to past the end is cut down to the last byte.
                var parts = range[6..].Split('-');
                from = long.Parse(parts[0]);
                if (parts[1].Length > 0) to = Math.Min(to, long.Parse(parts[1]));
                response.StatusCode = 206;
                response.AddHeader("Content-Range", $"bytes {from}-{to}/{data.Length}");
            }
            response.ContentType = ContentTypes.GetValueOrDefault(path, "application/octet-stream");
            response.ContentLength64 = to - from + 1;
            // Writes in 16 KB slices so ChunkDelayMs can pause between them; the last slice is cut
            // to what remains.
            for (var at = from; at <= to; at += 16 * 1024)
            {
                await response.OutputStream.WriteAsync(data.AsMemory((int)at, (int)Math.Min(16 * 1024, to - at + 1)));
                if (ChunkDelayMs > 0) await Task.Delay(ChunkDelayMs);
            }
            response.Close();
        }
        catch { try { response.Abort(); } catch { } }
    }

    public void Dispose()
    {
        try { _listener.Stop(); _listener.Close(); } catch { }
    }
}
