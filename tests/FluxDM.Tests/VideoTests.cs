/*
 * Runs media downloads end to end through a DownloadManager that writes to a fresh folder, with
 * sources served by a local TestServer and probed through YtDlp. A helper adds a request, waits
 * until the item completes or fails, and asserts that it completed, showing the error and note if
 * it did not. The tests cover an HLS stream probed into quality options and saved as mp4 or mp3, a
 * webm file converted to mp4, and a page with no video that fails the probe.
 */
using FluxDM.Core;
using FluxDM.Core.Engine;
using FluxDM.Core.Ipc;
using FluxDM.Core.Models;
using FluxDM.Core.Video;

namespace FluxDM.Tests;

public class VideoTests : IDisposable
{
    private readonly TestServer _server = new();
    private readonly string _downloads = TestEnvironment.NewFolder();
    private readonly DownloadManager _manager;

    public VideoTests()
    {
        // Auto retry is off, so a failed download stays Failed and the helper reports it at once
        // instead of waiting through retries.
        _manager = new DownloadManager(new AppSettings { DownloadDirectory = _downloads, AutoRetryFailed = false, UseHardwareAcceleration = true },
            TestEnvironment.NewFolder());
    }

    private async Task<DownloadItem> DownloadAsync(AddRequest request)
    {
        var item = _manager.Add(request);
        // Both end states stop the wait, so a failure is reported by the assertion below rather
        // than by the wait running out.
        await DownloadManagerTests.WaitFor(() => item.Status is DownloadStatus.Completed or DownloadStatus.Failed, 120);
        Assert.True(item.Status == DownloadStatus.Completed, item.Error + " " + item.Note);
        return item;
    }

    [Fact]
    public async Task An_hls_stream_offers_both_heights_and_downloads_as_mp4_or_mp3()
    {
        var url = Media.ServeHls(_server);
        var probe = await YtDlp.ProbeAsync(new YtDlpRequest { Url = url }, preferH264: true, default);
        // Options are listed by height, highest first, with the audio-only option last.
        Assert.Equal(["360p", "180p", "Audio only"], probe.Options.Select(o => o.Label));
        Assert.Equal(["mp4", "ts"], probe.Options[0].Containers);
        var audio = probe.Options[^1];
        Assert.True(audio.AudioOnly);
        Assert.Equal(["m4a", "mp3"], audio.Containers);

        // The file name is the master playlist's name with the chosen container as its extension.
        var video = await DownloadAsync(BrowserBridge.BuildRequest(probe, probe.Options[0], "mp4", url, null, null, null));
        Assert.Equal("master.mp4", video.FileName);
        var streams = Media.Streams(video.FullPath);
        Assert.Contains("video:h264", streams);
        Assert.Contains("audio:aac", streams);
        Assert.Equal("360p", video.Video!.QualityLabel);

        var mp3 = await DownloadAsync(BrowserBridge.BuildRequest(probe, audio, "mp3", url, null, null, null));
        Assert.Equal("master.mp3", mp3.FileName);
        Assert.Equal(["audio:mp3"], Media.Streams(mp3.FullPath));
        // Only the two results are left: no parts, fragments or intermediate files.
        Assert.Equal(["master.mp3", "master.mp4"], Directory.GetFiles(_downloads).Select(Path.GetFileName).Order());
    }

    [Fact]
    public async Task A_webm_file_added_with_ConvertTo_mp4_ends_as_an_mp4()
    {
        var dir = TestEnvironment.NewFolder();
        // Generates a two-second 320x240 test pattern with a sine tone, encoded as VP8 video and
        // Vorbis audio in a webm file.
        Media.Ffmpeg(dir, "-f", "lavfi", "-i", "testsrc=size=320x240:rate=25:duration=2", "-f", "lavfi", "-i", "sine=duration=2",
            "-c:v", "libvpx", "-b:v", "200k", "-c:a", "libvorbis", "clip.webm");
        var url = _server.Add("/clip.webm", File.ReadAllBytes(Path.Combine(dir, "clip.webm")), "video/webm");

        var item = await DownloadAsync(new AddRequest { Url = url, ConvertTo = "mp4" });
        Assert.Equal("clip.mp4", item.FileName);
        Assert.Equal(["video:h264", "audio:aac"], Media.Streams(item.FullPath));
        // The webm source is removed once it has been converted.
        Assert.False(File.Exists(Path.Combine(_downloads, "clip.webm")));
        Assert.Null(item.Note);
    }

    [Fact]
    public async Task A_page_without_video_fails_with_its_text()
    {
        var url = _server.Add("/page.html", "<html><body>nothing here</body></html>"u8.ToArray(), "text/html");
        // The HTML page is served, but the probe finds no media in it and throws this error.
        var error = await Assert.ThrowsAsync<DownloadException>(() => YtDlp.ProbeAsync(new YtDlpRequest { Url = url }, true, default));
        Assert.Equal("No downloadable video was found on this page.", error.Message);
    }

    public void Dispose()
    {
        // Waits for the manager to shut down before disposing the server it downloads from.
        _manager.ShutdownAsync().Wait();
        _server.Dispose();
    }
}
