using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text.Json.Nodes;
using FluxDM.Core.Engine;
using FluxDM.Core.Models;
using FluxDM.Core.Util;
using FluxDM.Core.Video;

namespace FluxDM.Core.Ipc;

/// <summary>
/// The extension's requests, as the native host forwards them over the app's pipe: one framed
/// request and one framed reply per connection. A reply always carries "ok", and "error" when not ok.
/// </summary>
public sealed class BrowserBridge(DownloadManager manager, IAppUi ui)
{
    /// <summary>A video probe kept for the download that follows it.</summary>
    private sealed record Selection(VideoProbe Probe, AddRequest Context, DateTimeOffset At);

    private static readonly TimeSpan SelectionLifetime = TimeSpan.FromMinutes(30);
    private readonly ConcurrentDictionary<string, Selection> _selections = new();

    /// <summary>Serves AppInfo.PipeName until the token is canceled.</summary>
    public async Task ListenAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var pipe = new NamedPipeServerStream(AppInfo.PipeName, PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            try { await pipe.WaitForConnectionAsync(ct); }
            catch (OperationCanceledException) { await pipe.DisposeAsync(); return; }
            _ = ServeAsync(pipe, ct);
        }
    }

    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        await using (pipe)
        {
            JsonObject reply;
            try
            {
                if (await Frame.ReadAsync(pipe, ct) is not { } request) return;
                reply = await HandleAsync(request, ct);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex)
            {
                Log.Warn("Browser request failed: " + ex.Message);
                reply = Error(ex is DownloadException or InvalidDataException or System.Text.Json.JsonException
                    ? ex.Message : "Unexpected error: " + ex.Message);
            }
            try { await Frame.WriteAsync(pipe, reply, ct); }
            catch (Exception ex) when (ex is IOException or OperationCanceledException) { }
        }
    }

    private static JsonObject Ok() => new() { ["ok"] = true };
    private static JsonObject Error(string message) => new() { ["ok"] = false, ["error"] = message };
    private static string? Text(JsonObject o, string key) => o[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    private async Task<JsonObject> HandleAsync(JsonObject request, CancellationToken ct)
    {
        var settings = manager.Settings;
        var url = Text(request, "url")?.Trim();
        switch (Text(request, "type"))
        {
            case "ping":
                var reply = Ok();
                reply["interceptBrowserDownloads"] = settings.InterceptBrowserDownloads;
                reply["showDialogForBrowserDownloads"] = settings.ShowDialogForBrowserDownloads;
                reply["showVideoButton"] = settings.ShowVideoButton;
                reply["minInterceptSizeBytes"] = settings.MinInterceptSizeBytes;
                reply["interceptExtensions"] = new JsonArray(settings.InterceptExtensions.Select(e => (JsonNode)e).ToArray());
                return reply;
            case "activate":
                ui.ShowMainWindow();
                return Ok();
            case "openUrl" when UrlValidator.IsHttpUrl(url):
                ui.ShowAddDialogForUrl(url!);
                return Ok();
            case "addDownload" when UrlValidator.IsHttpUrl(url):
                return await AddDownloadAsync(request, url!);
            case "probeVideo" when UrlValidator.IsHttpUrl(url):
                return await ProbeVideoAsync(request, url!, ct);
            case "downloadVideo":
                return DownloadVideo(request);
            case "openUrl" or "addDownload" or "probeVideo":
                return Error("Only http(s) URLs are supported.");
            default:
                return Error("Unknown request.");
        }
    }

    private async Task<JsonObject> AddDownloadAsync(JsonObject request, string url)
    {
        var fileName = Text(request, "fileName");
        var size = request["size"] is JsonValue sv && sv.TryGetValue<long>(out var n) && n > 0 ? n : (long?)null;
        var referrer = Text(request, "referrer");
        var userAgent = Text(request, "userAgent");
        var cookies = Text(request, "cookies");

        // A download that waits for a fresh link takes this one when it names the same file.
        var waiting = manager.WaitingForFreshLink().FirstOrDefault(i =>
            (fileName is not null && string.Equals(i.FileName, FileNameHelper.Sanitize(fileName), StringComparison.OrdinalIgnoreCase))
            || (size is not null && i.TotalBytes == size));
        if (waiting is not null)
        {
            var result = await manager.ReplaceLinkAsync(waiting.Id, url, referrer, userAgent, cookies);
            if (result == DownloadManager.RefreshResult.Refreshed) { ui.OnLinkRefreshed(waiting); return Ok(); }
            if (result == DownloadManager.RefreshResult.DifferentFile) { ui.OnRefreshDifferentFile(waiting); return Ok(); }
        }

        var add = new AddRequest
        {
            Url = url,
            FileName = string.IsNullOrWhiteSpace(fileName) ? null : fileName,
            Referrer = referrer,
            UserAgent = userAgent,
            Cookies = cookies,
            KnownSize = size,
            MimeType = Text(request, "mime"),
        };
        if (manager.Settings.ShowDialogForBrowserDownloads) ui.ShowAddDialog(add);
        else manager.Add(add);
        return Ok();
    }

    private async Task<JsonObject> ProbeVideoAsync(JsonObject request, string url, CancellationToken ct)
    {
        var context = new AddRequest
        {
            Url = url,
            Referrer = Text(request, "referrer"),
            UserAgent = Text(request, "userAgent"),
            NetscapeCookies = Text(request, "cookies"),
        };
        var probe = await YtDlp.ProbeAsync(new YtDlpRequest { Url = url, Referrer = context.Referrer, UserAgent = context.UserAgent },
            manager.Settings.PreferH264, ct);
        if (probe.Options.Count == 0) return Error("This video is protected by DRM and cannot be downloaded.");

        foreach (var (key, old) in _selections)
            if (DateTimeOffset.Now - old.At > SelectionLifetime) _selections.TryRemove(key, out _);
        var id = Guid.NewGuid().ToString("N");
        _selections[id] = new Selection(probe, context, DateTimeOffset.Now);

        var reply = Ok();
        reply["id"] = id;
        reply["title"] = probe.Title;
        reply["thumbnail"] = probe.Thumbnail;
        reply["duration"] = probe.Duration;
        reply["options"] = new JsonArray(probe.Options.Select(o => (JsonNode)new JsonObject
        {
            ["id"] = o.Id,
            ["label"] = o.Label,
            ["detail"] = o.Detail,
            ["size"] = o.SizeEstimate,
            ["audioOnly"] = o.AudioOnly,
            ["containers"] = new JsonArray(o.Containers.Select(c => (JsonNode)c).ToArray()),
        }).ToArray());
        return reply;
    }

    private JsonObject DownloadVideo(JsonObject request)
    {
        if (Text(request, "id") is not { } id || !_selections.TryGetValue(id, out var selection))
            return Error("This video selection expired.");
        var option = selection.Probe.Options.FirstOrDefault(o => o.Id == Text(request, "optionId"));
        if (option is null) return Error("No format selected.");
        var container = Text(request, "container") is { } c && option.Containers.Contains(c) ? c
            : option.Containers.Contains(manager.Settings.DefaultVideoContainer) ? manager.Settings.DefaultVideoContainer
            : option.Containers[0];

        if (manager.Settings.ShowDialogForBrowserDownloads)
        {
            ui.ShowVideoDialog(selection.Context, selection.Probe, option.Id, container);
            return Ok();
        }
        var context = selection.Context;
        var item = manager.Add(BuildRequest(selection.Probe, option, container, context.Url,
            context.Referrer, context.UserAgent, context.NetscapeCookies));
        ui.OnVideoQueued(item);
        return Ok();
    }

    /// <summary>The download of one video option: its file name is the title plus the container.</summary>
    public static AddRequest BuildRequest(VideoProbe probe, VideoQualityOption option, string container, string url,
        string? referrer, string? userAgent, string? netscapeCookies) => new()
    {
        Url = url,
        FileName = FileNameHelper.FromTitle(probe.Title) + "." + container,
        Referrer = referrer,
        UserAgent = userAgent,
        NetscapeCookies = netscapeCookies,
        KnownSize = option.SizeEstimate,
        Video = new VideoInfo
        {
            SourceUrl = url,
            Format = option.Id,
            Container = container,
            QualityLabel = option.Label,
            AudioOnly = option.AudioOnly,
            Title = probe.Title,
        },
    };
}
