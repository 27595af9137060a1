/*
 * Makes test media with ffmpeg and reads stream codecs with ffprobe, both started by name as
 * separate processes. ServeHls writes an HLS set into a fresh folder and registers every file with
 * a TestServer, so the video code downloads it over HTTP as it would from any site.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace FluxDM.Tests;

/// <summary>Media that ffmpeg makes for the tests, and what ffprobe sees in a file.</summary>
internal static class Media
{
    public static void Ffmpeg(string workDir, params string[] args)
    {
        var psi = new ProcessStartInfo("ffmpeg") { WorkingDirectory = workDir, RedirectStandardError = true };
        // Quiet logging and -y, which overwrites existing outputs, come before the caller's
        // arguments.
        foreach (var a in (string[])["-hide_banner", "-loglevel", "error", "-y", .. args]) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Reads all of stderr before waiting, so a full error pipe cannot stall the process.
        var errors = p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException("ffmpeg failed: " + errors);
    }

    /// <summary>An HLS master playlist with a 640x360 and a 320x180 variant, each with sound, served at /hls/master.m3u8.</summary>
    public static string ServeHls(TestServer server)
    {
        var dir = TestEnvironment.NewFolder();
        // A 2-second 640x360 test pattern is split in two, and one copy is scaled to 320x180. Each
        // copy is paired with the same 440 Hz tone. var_stream_map writes the pairs as variants v0
        // and v1 in 1-second segments under a master playlist.
        Ffmpeg(dir, "-f", "lavfi", "-i", "testsrc=size=640x360:rate=25:duration=2", "-f", "lavfi", "-i", "sine=frequency=440:duration=2",
            "-filter_complex", "[0:v]split=2[a][b];[b]scale=320:180[c]", "-map", "[a]", "-map", "1:a", "-map", "[c]", "-map", "1:a",
            "-c:v", "libx264", "-c:a", "aac", "-f", "hls", "-hls_time", "1", "-hls_playlist_type", "vod",
            "-master_pl_name", "master.m3u8", "-var_stream_map", "v:0,a:0 v:1,a:1", "v%v/index.m3u8");
        foreach (var file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
        {
            // The path under /hls/ mirrors the folder layout, with Windows separators turned into
            // slashes.
            var path = "/hls/" + Path.GetRelativePath(dir, file).Replace('\\', '/');
            server.Add(path, File.ReadAllBytes(file), file.EndsWith(".m3u8") ? "application/vnd.apple.mpegurl" : "video/mp2t");
        }
        return server.BaseUrl + "/hls/master.m3u8";
    }

    /// <summary>"video:h264", "audio:aac" and so on, for each stream of the file.</summary>
    public static List<string> Streams(string file)
    {
        var psi = new ProcessStartInfo("ffprobe") { RedirectStandardOutput = true };
        foreach (var a in (string[])["-v", "error", "-show_entries", "stream=codec_type,codec_name", "-of", "json", file]) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var json = JsonNode.Parse(p.StandardOutput.ReadToEnd())!;
        p.WaitForExit();
        // Each stream entry becomes codec_type:codec_name.
        return json["streams"]!.AsArray().Select(s => $"{s!["codec_type"]}:{s["codec_name"]}").ToList();
    }
}
