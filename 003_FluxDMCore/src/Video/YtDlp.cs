using System.Globalization;
using System.Text.Json.Nodes;
using FluxDM.Core.Engine;
using FluxDM.Core.Models;
using FluxDM.Core.Util;

namespace FluxDM.Core.Video;

/// <summary>yt-dlp: what a page offers, and the download of the chosen format.</summary>
public static class YtDlp
{
    private const string ProgressTemplate = "download:[dl] %(progress.downloaded_bytes)s %(progress.total_bytes)s "
        + "%(progress.total_bytes_estimate)s %(progress.speed)s %(progress.eta)s";

    /// <summary>The installed version, e.g. "2023.03.04"; null when yt-dlp is missing.</summary>
    public static async Task<string?> GetVersionAsync()
    {
        try
        {
            var r = await ToolRunner.RunAsync(AppPaths.YtDlpPath, ["--version"], CancellationToken.None);
            return r.ExitCode == 0 ? r.Output.Trim() : null;
        }
        catch (DownloadException) { return null; }
    }

    /// <summary>Asks yt-dlp to update itself and returns the last line it printed.</summary>
    public static async Task<string> UpdateAsync()
    {
        var r = await ToolRunner.RunAsync(AppPaths.YtDlpPath, ["-U"], CancellationToken.None);
        return (r.Output + "\n" + r.Errors).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .LastOrDefault() ?? "";
    }

    /// <summary>
    /// Reads `yt-dlp -J`: one option per height (the video with the best audio), then an audio
    /// option. preferH264 picks an H.264 format over a better-rated other codec of the same height.
    /// </summary>
    public static async Task<VideoProbe> ProbeAsync(YtDlpRequest request, bool preferH264, CancellationToken ct)
    {
        List<string> args = ["-J", "--no-playlist", "--no-warnings"];
        AddHeaders(args, request.Referrer, request.UserAgent);
        args.AddRange(["--", request.Url]);
        var r = await ToolRunner.RunAsync(AppPaths.YtDlpPath, args, ct);
        JsonObject? info = null;
        try { info = r.ExitCode == 0 ? JsonNode.Parse(r.Output) as JsonObject : null; } catch (System.Text.Json.JsonException) { }
        if (info is null)
        {
            Log.Info($"yt-dlp found no video at {request.Url}: {r.Errors.Trim()}");
            throw new DownloadException("No downloadable video was found on this page.");
        }
        if (info["entries"] is JsonArray { Count: > 0 } entries && entries[0] is JsonObject first) info = first;

        var probe = new VideoProbe
        {
            Title = Text(info, "title") ?? "video",
            Thumbnail = Text(info, "thumbnail"),
            Extractor = Text(info, "extractor_key") ?? Text(info, "extractor"),
            Duration = Number(info, "duration"),
            Uploader = Text(info, "uploader"),
        };
        var formats = (info["formats"] as JsonArray)?.OfType<JsonObject>().ToList() ?? [];
        if (formats.Count == 0 && info["url"] is not null) formats.Add(info);
        var usable = formats.Where(f => f["has_drm"]?.GetValueKind() != System.Text.Json.JsonValueKind.True).ToList();
        if (usable.Count == 0)
        {
            if (formats.Count == 0) throw new DownloadException("No downloadable formats were found for this video.");
            probe.HasDrm = true;
            return probe;
        }

        var audios = usable.Where(f => Text(f, "vcodec") == "none" && Text(f, "acodec") is not (null or "none")).ToList();
        var bestAudio = audios.OrderByDescending(f => Number(f, "abr") ?? Number(f, "tbr") ?? 0).FirstOrDefault();
        var heights = usable.Where(f => Text(f, "vcodec") != "none" && Number(f, "height") > 0)
            .GroupBy(f => (int)Number(f, "height")!.Value).OrderByDescending(g => g.Key);
        foreach (var group in heights)
        {
            var v = group.OrderByDescending(f => preferH264 && IsH264(Text(f, "vcodec")))
                .ThenByDescending(f => Number(f, "tbr") ?? 0).First();
            var id = Text(v, "format_id") ?? "best";
            var muxed = Text(v, "acodec") is not (null or "none") || bestAudio is null;
            var fps = Number(v, "fps");
            probe.Options.Add(new VideoQualityOption
            {
                Id = muxed ? id : $"{id}+bestaudio/{id}",
                Label = group.Key + "p",
                Detail = string.Join(" · ", new[] { CodecName(Text(v, "vcodec")), fps > 0 ? $"{fps:0} fps" : null }.Where(s => s is not null)),
                SizeEstimate = Sum(Size(v, probe.Duration), muxed ? 0 : Size(bestAudio!, probe.Duration)),
                Containers = WithOriginal(["mp4", "ts"], Text(v, "ext")),
            });
        }
        if (bestAudio is not null || probe.Options.Count > 0)
            probe.Options.Add(new VideoQualityOption
            {
                Id = bestAudio is null ? "bestaudio/best" : "bestaudio",
                Label = "Audio only",
                Detail = bestAudio is null ? "Extracted from video" : CodecName(Text(bestAudio, "acodec")) ?? "",
                SizeEstimate = bestAudio is null ? null : Size(bestAudio, probe.Duration),
                AudioOnly = true,
                Containers = WithOriginal(["m4a", "mp3"], bestAudio is null ? null : Text(bestAudio, "ext")),
            });
        if (probe.Options.Count == 0) throw new DownloadException("No downloadable formats were found for this video.");
        return probe;
    }

    private static List<string> WithOriginal(List<string> containers, string? ext)
    {
        if (ext is { Length: > 0 } && !containers.Contains(ext)) containers.Add(ext);
        return containers;
    }

    private static bool IsH264(string? codec) => codec is not null && (codec.StartsWith("avc") || codec.StartsWith("h264"));

    private static string? CodecName(string? codec) => codec switch
    {
        null or "none" => null,
        _ when IsH264(codec) => "H.264",
        _ when codec.StartsWith("hev") || codec.StartsWith("hvc") => "HEVC",
        _ when codec.StartsWith("vp09") || codec == "vp9" => "VP9",
        _ when codec.StartsWith("av01") => "AV1",
        _ when codec.StartsWith("mp4a") => "AAC",
        _ => codec.Split('.')[0].ToUpperInvariant(),
    };

    private static long? Size(JsonObject f, double? duration)
    {
        var size = Number(f, "filesize") ?? Number(f, "filesize_approx");
        if (size is null && Number(f, "tbr") is { } kbps && duration > 0) size = kbps * 1000 / 8 * duration;
        return size is > 0 ? (long)size : null;
    }

    private static long? Sum(long? a, long? b) => a is null ? null : a + (b ?? 0);

    private static string? Text(JsonObject o, string key)
        => o[key] is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String ? v.GetValue<string>() : null;

    private static double? Number(JsonObject o, string key)
        => o[key] is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.Number ? v.GetValue<double>() : null;

    private static void AddHeaders(List<string> args, string? referrer, string? userAgent)
    {
        if (UrlValidator.IsHttpUrl(referrer)) args.AddRange(["--referer", referrer!]);
        if (!string.IsNullOrWhiteSpace(userAgent)) args.AddRange(["--user-agent", userAgent]);
    }

    /// <summary>yt-dlp's files for an item all start with this: its name and a piece of its id.</summary>
    private static string WorkPrefix(DownloadItem item)
        => Path.Combine(item.Directory, $"{Path.GetFileNameWithoutExtension(item.FileName)}.{item.Id.ToString("N")[..8]}.");

    /// <summary>Deletes what a stopped video download left: parts, fragments and intermediate files.</summary>
    internal static void DeletePartials(DownloadItem item)
    {
        var prefix = WorkPrefix(item);
        if (!Directory.Exists(item.Directory)) return;
        foreach (var file in Directory.GetFiles(item.Directory, Path.GetFileName(prefix) + "*"))
            try { File.Delete(file); } catch (IOException) { }
    }

    /// <summary>
    /// Downloads the item's format into its container and returns the finished file. yt-dlp writes
    /// under a work name and goes on from its partial files when run again.
    /// </summary>
    internal static async Task<string> DownloadAsync(DownloadItem item, CancellationToken ct)
    {
        var video = item.Video!;
        var container = video.Container;
        var prefix = WorkPrefix(item);
        List<string> args = ["--newline", "--no-playlist", "--no-warnings", "--no-mtime", "--progress-template", ProgressTemplate,
            "-f", video.Format, "-o", prefix + "%(ext)s"];
        if (Path.IsPathRooted(AppPaths.FfmpegPath)) args.AddRange(["--ffmpeg-location", AppPaths.FfmpegPath]);
        args.AddRange(container switch
        {
            "mp3" or "m4a" => ["-x", "--audio-format", container],
            "mp4" => ["--merge-output-format", "mp4", "--remux-video", "mp4"],
            "ts" => ["--merge-output-format", "mp4", "--remux-video", "mp4"],   // remuxed to TS afterwards
            _ => ["--merge-output-format", container],
        });
        AddHeaders(args, item.Referrer, item.UserAgent);
        string? cookieFile = null;
        if (SecretProtector.Unprotect(item.ProtectedCookies) is { Length: > 0 } cookies)
        {
            cookieFile = prefix + "cookies.txt";
            await File.WriteAllTextAsync(cookieFile, cookies, ct);
            args.AddRange(["--cookies", cookieFile]);
        }
        args.AddRange(["--", video.SourceUrl]);

        var parts = video.Format.Split('/')[0].Split('+').Length;
        var post = parts > 1 || container is "mp3" or "m4a" or "ts";
        item.StepCount = parts + (post ? 1 : 0);
        item.StepIndex = 0;
        long before = 0, current = 0;
        string? error = null;
        void OnLine(string line)
        {
            if (line.StartsWith("[dl] "))
            {
                var v = line[5..].Split(' ').Select(s => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : (double?)null).ToArray();
                if (v.Length < 5) return;
                current = (long)(v[0] ?? 0);
                var total = v[1] ?? v[2];
                item.DownloadedBytes = before + current;
                item.TotalBytes = total is > 0 ? before + (long)total.Value : -1;
                item.TotalIsEstimate = v[1] is null;
                item.StageProgress = total is > 0 ? Math.Min(1, current / total.Value) : -1;
                item.Speed = v[3] ?? 0;
                item.Eta = v[4] is { } eta ? TimeSpan.FromSeconds(eta) : null;
            }
            else if (line.StartsWith("[download] Destination:"))
            {
                before += current;
                current = 0;
                item.StepIndex = Math.Min(item.StepIndex + 1, item.StepCount);
                item.Stage = video.AudioOnly || (parts > 1 && item.StepIndex == 2) ? "Downloading audio" : "Downloading video";
                item.StageProgress = 0;
            }
            else if (line.StartsWith("[Merger]") || line.StartsWith("[ExtractAudio]") || line.StartsWith("[VideoRemuxer]") || line.StartsWith("[Fixup"))
            {
                item.Stage = line.StartsWith("[Merger]") ? (container == "mp4" ? "Merging into MP4" : "Finalizing")
                    : line.StartsWith("[ExtractAudio]") ? (container == "mp3" ? "Converting audio to MP3" : "Extracting audio")
                    : line.StartsWith("[VideoRemuxer]") && container != "ts" ? "Remuxing to MP4" : "Finalizing";
                if (post && !line.StartsWith("[Fixup")) item.StepIndex = item.StepCount;
                item.StageProgress = -1;
                item.Speed = 0;
            }
            else if (line.StartsWith("ERROR:")) error = line[6..].Trim();
        }

        ToolRunner.Result r;
        try { r = await ToolRunner.RunAsync(AppPaths.YtDlpPath, args, ct, OnLine); }
        finally { if (cookieFile is not null) File.Delete(cookieFile); }
        if (r.ExitCode != 0)
        {
            item.Note = error;
            Log.Warn($"yt-dlp failed for {video.SourceUrl}: {r.Errors.Trim()}");
            throw new DownloadException($"yt-dlp failed with exit code {r.ExitCode}.");
        }
        var output = prefix + (container == "ts" ? "mp4" : container);
        if (!File.Exists(output)) throw new DownloadException("yt-dlp finished but no output file was produced.");
        if (container == "ts")
        {
            item.Stage = "Remuxing to TS";
            item.StepIndex = item.StepCount;
            await Ffmpeg.RunAsync(["-y", "-hide_banner", "-v", "error", "-i", output, "-map", "0", "-c", "copy", "-f", "mpegts", prefix + "ts"], ct);
            File.Delete(output);
            output = prefix + "ts";
        }
        item.DownloadedBytes = item.TotalBytes = new FileInfo(output).Length;
        item.TotalIsEstimate = false;
        item.StageProgress = 1;
        item.Note = null;
        return output;
    }
}
