using System.Globalization;
using System.Text.Json.Nodes;
using FluxDM.Core.Engine;

namespace FluxDM.Core.Video;

public static class Ffmpeg
{
    private static readonly string[] HardwareEncoders = ["h264_nvenc", "h264_qsv", "h264_amf"];
    private static Task<string?>? _encoder;

    /// <summary>"5.1.6-0+deb12u1" and the like; null when ffmpeg is missing.</summary>
    public static async Task<string?> GetVersionAsync()
    {
        try
        {
            var r = await ToolRunner.RunAsync(AppPaths.FfmpegPath, ["-version"], CancellationToken.None);
            var words = r.Output.Split(' ', 4);
            return r.ExitCode == 0 && words.Length > 2 && words[1] == "version" ? words[2] : null;
        }
        catch (DownloadException) { return null; }
    }

    /// <summary>
    /// The first hardware H.264 encoder that really encodes a short test clip, else null. A build
    /// can list an encoder that the machine's GPU or driver cannot run, so listing is not enough.
    /// The answer is kept for the app's lifetime.
    /// </summary>
    public static Task<string?> DetectHardwareEncoderAsync(CancellationToken ct)
        => (_encoder ??= DetectAsync()).WaitAsync(ct);

    private static async Task<string?> DetectAsync()
    {
        foreach (var encoder in HardwareEncoders)
        {
            try
            {
                var r = await ToolRunner.RunAsync(AppPaths.FfmpegPath,
                    ["-hide_banner", "-v", "error", "-f", "lavfi", "-i", "color=black:s=256x144:d=0.2", "-c:v", encoder, "-f", "null", "-"],
                    CancellationToken.None);
                if (r.ExitCode == 0) return encoder;
            }
            catch (DownloadException) { return null; }
        }
        return null;
    }

    /// <summary>Runs ffmpeg; a failure throws with ffmpeg's last line.</summary>
    internal static async Task RunAsync(IEnumerable<string> args, CancellationToken ct, Action<string>? onLine = null)
    {
        var r = await ToolRunner.RunAsync(AppPaths.FfmpegPath, args, ct, onLine);
        if (r.ExitCode != 0)
            throw new DownloadException("FFmpeg failed: " + r.Errors.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault());
    }

    /// <summary>
    /// Makes an MP4: a stream copy when the codecs fit (H.264 or HEVC with AAC or MP3), else
    /// H.264/AAC on the hardware encoder when asked and found, libx264 otherwise.
    /// </summary>
    internal static async Task ConvertToMp4Async(string source, string target, bool hardware,
        Action<string> stage, Action<double> progress, CancellationToken ct)
    {
        stage("Analyzing streams");
        var info = await ToolRunner.RunAsync(AppPaths.FfprobePath,
            ["-v", "error", "-show_entries", "stream=codec_type,codec_name:format=duration", "-of", "json", source], ct);
        JsonNode? json = null;
        try { json = JsonNode.Parse(info.Output); } catch (System.Text.Json.JsonException) { }
        if (info.ExitCode != 0 || json is null)
            throw new DownloadException("Could not read the media file: " + info.Errors.Trim());
        var streams = json["streams"]?.AsArray().OfType<JsonObject>().ToList() ?? [];
        string? Codec(string type) => streams.FirstOrDefault(s => (string?)s["codec_type"] == type)?["codec_name"]?.GetValue<string>();
        var video = Codec("video") ?? throw new DownloadException("Could not read the media file: the file has no video stream");
        var audio = Codec("audio");
        double.TryParse((string?)json["format"]?["duration"], CultureInfo.InvariantCulture, out var duration);

        var copyVideo = video is "h264" or "hevc";
        var copyAudio = audio is null or "aac" or "mp3";
        stage(copyVideo && copyAudio ? "Remuxing to MP4" : copyVideo ? "Converting audio to AAC" : "Converting video to H.264");
        var encoder = copyVideo ? "copy" : (hardware ? await DetectHardwareEncoderAsync(ct) : null) ?? "libx264";
        var partial = target + ".part";
        List<string> args = ["-y", "-hide_banner", "-nostats", "-progress", "pipe:1", "-i", source,
            "-map", "0:v:0", "-map", "0:a:0?", "-c:v", encoder];
        if (!copyVideo) args.AddRange(["-pix_fmt", "yuv420p"]);
        args.AddRange(["-c:a", copyAudio ? "copy" : "aac", "-movflags", "+faststart", "-f", "mp4", partial]);
        try
        {
            await RunAsync(args, ct, line =>
            {
                if (duration > 0 && line.StartsWith("out_time_us=") && long.TryParse(line[12..], out var us))
                    progress(Math.Clamp(us / 1e6 / duration, 0, 1));
            });
            if (new FileInfo(partial).Length == 0) throw new DownloadException("The output file is empty.");
            File.Move(partial, target);
        }
        finally
        {
            if (File.Exists(partial)) File.Delete(partial);
        }
    }
}
