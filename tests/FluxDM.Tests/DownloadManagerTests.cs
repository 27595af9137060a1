/*
 * Drives a real DownloadManager against the local TestServer and checks the files it writes, its
 * item states and the requests the server logged. NewManager builds each manager on the shared
 * data and download folders and records it so that Dispose can shut every one down. A second
 * manager on the same data folder sees what the first one saved. Tests poll with WaitFor, and
 * several set GlobalSpeedLimit to keep a transfer running long enough to pause, cancel or observe
 * it.
 */
using FluxDM.Core;
using FluxDM.Core.Models;

namespace FluxDM.Tests;

public class DownloadManagerTests : IDisposable
{
    private readonly TestServer _server = new();
    private readonly string _data = TestEnvironment.NewFolder();
    private readonly string _downloads = TestEnvironment.NewFolder();
    private readonly List<DownloadManager> _managers = new();

    /// <summary>
    /// The defaults keep auto retry off and MaxRetries at 1. The change callback edits these
    /// settings before the manager is built, so the manager has them from the start.
    /// </summary>
    internal DownloadManager NewManager(Action<AppSettings>? change = null)
    {
        var settings = new AppSettings { DownloadDirectory = _downloads, AutoRetryFailed = false, MaxRetries = 1 };
        change?.Invoke(settings);
        var manager = new DownloadManager(settings, _data);
        _managers.Add(manager);
        return manager;
    }

    /// <summary>
    /// Polls the condition every 20 ms and throws TimeoutException once the deadline passes, 30
    /// seconds unless given. It never returns with the condition false.
    /// </summary>
    internal static async Task WaitFor(Func<bool> condition, int seconds = 30)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("The condition was not met in time.");
            await Task.Delay(20);
        }
    }

    /// <summary>
    /// Returns when the item reaches either end state, so callers still have to assert which one.
    /// </summary>
    private static Task Done(DownloadItem item) => WaitFor(() => item.Status is DownloadStatus.Completed or DownloadStatus.Failed);

    [Fact]
    public async Task A_file_completes_over_several_connections_and_without_ranges_in_one_stream()
    {
        // 3 MB plus 17 bytes, so four parts cannot be of equal size.
        var data = TestServer.RandomBytes(3 * 1024 * 1024 + 17);
        var manager = NewManager(s => s.MaxConnectionsPerDownload = 4);
        var ranged = manager.Add(new AddRequest { Url = _server.Add("/files/big.bin", data) });
        // Marks the path before adding it, so the server never offers Accept-Ranges or honours a
        // Range header for it, and the file must come in one stream.
        _server.NoRanges.Add("/plain.bin");
        var plain = manager.Add(new AddRequest { Url = _server.Add("/plain.bin", data), FileName = "plain.bin" });
        await Done(ranged);
        await Done(plain);

        Assert.Equal(DownloadStatus.Completed, ranged.Status);
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(_downloads, "big.bin")));
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(_downloads, "plain.bin")));
        Assert.NotNull(ranged.CompletedAt);
        // With four connections the server must log four ranged requests for big.bin, not counting
        // any open bytes=0- request.
        Assert.Equal(4, _server.Requests.Count(r => r.StartsWith("/files/big.bin bytes=") && !r.EndsWith("=0-")));
        // No .part file may be left once both downloads complete.
        Assert.Empty(Directory.GetFiles(_downloads, "*.part"));
    }

    [Fact]
    public async Task Pause_keeps_the_bytes_and_resume_goes_on_from_them()
    {
        var data = TestServer.RandomBytes(1024 * 1024);
        var manager = NewManager(s => { s.GlobalSpeedLimit = 256 * 1024; s.MaxConnectionsPerDownload = 2; });
        var item = manager.Add(new AddRequest { Url = _server.Add("/p.bin", data) });
        // 256 KB/s makes 1 MB take about 4 seconds, which leaves time to pause after 200 KB.
        await WaitFor(() => item.DownloadedBytes > 200 * 1024);
        manager.Pause(item.Id);
        // Gives the stopped transfer time to settle before the kept byte count is read.
        await Task.Delay(300);
        var kept = item.DownloadedBytes;
        Assert.Equal(DownloadStatus.Paused, item.Status);
        Assert.True(File.Exists(item.FullPath + ".part"));

        // Replaces all the settings, so the earlier speed limit is not carried over. It keeps 2
        // connections so the parts are the same two.
        manager.ApplySettings(new AppSettings { DownloadDirectory = _downloads, MaxConnectionsPerDownload = 2 });
        manager.Resume(item.Id);
        await Done(item);
        Assert.Equal(data, File.ReadAllBytes(item.FullPath));
        Assert.True(kept > 0);
        // After the resume each part asks from where it stopped, not from its start.
        Assert.Contains(_server.Requests, r => r.StartsWith("/p.bin bytes=") && r != "/p.bin bytes=0-" && r != "/p.bin bytes=0-524287" && r != "/p.bin bytes=524288-1048575");
    }

    [Fact]
    public async Task Cancel_removes_the_partial_file()
    {
        // 64 KB/s keeps the 1 MB transfer going for many seconds, so the cancel lands
        // mid-download.
        var manager = NewManager(s => s.GlobalSpeedLimit = 64 * 1024);
        var item = manager.Add(new AddRequest { Url = _server.Add("/c.bin", TestServer.RandomBytes(1024 * 1024)) });
        await WaitFor(() => item.DownloadedBytes > 0);
        manager.Cancel(item.Id);
        // The removal is awaited, not assumed to happen at once after Cancel.
        await WaitFor(() => !File.Exists(item.FullPath + ".part"));
        Assert.Equal(DownloadStatus.Canceled, item.Status);
        // Cancel also resets the byte count to 0.
        Assert.Equal(0, item.DownloadedBytes);
    }

    [Fact]
    public async Task A_new_manager_on_the_same_data_folder_resumes_an_interrupted_download()
    {
        var data = TestServer.RandomBytes(1024 * 1024);
        var first = NewManager(s => s.GlobalSpeedLimit = 256 * 1024);
        var item = first.Add(new AddRequest { Url = _server.Add("/r.bin", data) });
        await WaitFor(() => item.DownloadedBytes > 100 * 1024);
        // Shutdown stops the first manager mid-transfer, with its state in the shared data folder.
        await first.ShutdownAsync();

        // The second manager loads the item from that folder with its bytes already counted, and
        // AutoResumeOnStartup starts it again.
        var second = NewManager(s => s.AutoResumeOnStartup = true);
        var again = second.Items.Single();
        Assert.True(again.DownloadedBytes > 0);
        await Done(again);
        Assert.Equal(DownloadStatus.Completed, again.Status);
        Assert.Equal(data, File.ReadAllBytes(again.FullPath));
    }

    [Fact]
    public async Task The_speed_limit_holds_a_download_back()
    {
        var manager = NewManager(s => s.GlobalSpeedLimit = 100 * 1024);
        var started = DateTime.UtcNow;
        var item = manager.Add(new AddRequest { Url = _server.Add("/slow.bin", TestServer.RandomBytes(400 * 1024)) });
        await Done(item);
        Assert.Equal(DownloadStatus.Completed, item.Status);
        // 400 KB at 100 KB/s, less the quarter second of allowed burst.
        Assert.True(DateTime.UtcNow - started > TimeSpan.FromSeconds(3.5));
    }

    [Fact]
    public async Task Http_errors_fail_with_their_text()
    {
        var manager = NewManager();
        var item = manager.Add(new AddRequest { Url = _server.BaseUrl + "/missing.bin" });
        await Done(item);
        Assert.Equal(DownloadStatus.Failed, item.Status);
        // The 404 for the unregistered path becomes exactly this message.
        Assert.Equal("File not found on the server (HTTP 404).", item.Error);
        // An ftp link is refused at Add with DownloadException instead of becoming a failed item.
        Assert.Throws<FluxDM.Core.Engine.DownloadException>(() => manager.Add(new AddRequest { Url = "ftp://x/y" }));
    }

    [Fact]
    public async Task A_failed_download_is_queued_again_when_AutoRetryFailed_is_on()
    {
        var manager = NewManager(s => s.AutoRetryFailed = true);
        var item = manager.Add(new AddRequest { Url = _server.BaseUrl + "/gone.bin" });
        // The stage text is matched exactly. The item is queued again with a retry time in the
        // future rather than left failed.
        await WaitFor(() => item.Stage == "Waiting to retry (1/3)");
        Assert.Equal(DownloadStatus.Queued, item.Status);
        Assert.True(item.ScheduledAt > DateTimeOffset.Now);
    }

    [Fact]
    public async Task An_expired_link_is_marked_and_a_fresh_one_for_the_same_file_finishes_it()
    {
        var data = TestServer.RandomBytes(1024 * 1024);
        var manager = NewManager(s => s.GlobalSpeedLimit = 256 * 1024);
        var item = manager.Add(new AddRequest { Url = _server.Add("/e.bin", data), Referrer = _server.BaseUrl + "/page" });
        await WaitFor(() => item.DownloadedBytes > 100 * 1024);
        manager.Pause(item.Id);
        // The file stays registered, but the server now answers 403 for it, so the resumed
        // transfer fails as an expired link.
        _server.ForcedStatus["/e.bin"] = 403;
        manager.Resume(item.Id);
        await Done(item);
        Assert.True(item.LinkExpired);
        Assert.Equal("The link has expired or is no longer allowed (HTTP 403). Refresh the link to continue.", item.Error);

        // BeginRefresh returns the item's referrer and puts the item in the waiting stage.
        Assert.Equal(_server.BaseUrl + "/page", manager.BeginRefresh(item.Id));
        Assert.Equal("Waiting for a fresh link", item.Stage);
        var other = _server.Add("/other.bin", TestServer.RandomBytes(1000));
        // A link to 1000 different bytes is refused as DifferentFile, and a link the server
        // answers with 404 is refused as Invalid.
        Assert.Equal(DownloadManager.RefreshResult.DifferentFile, await manager.ReplaceLinkAsync(item.Id, other, null, null, null));
        Assert.Equal(DownloadManager.RefreshResult.Invalid, await manager.ReplaceLinkAsync(item.Id, _server.BaseUrl + "/none", null, null, null));

        // Replaces the settings with ones that do not set GlobalSpeedLimit.
        manager.ApplySettings(new AppSettings { DownloadDirectory = _downloads });
        var fresh = _server.Add("/e2.bin", data);
        // The same bytes at a new path are accepted as the same file, and the expired mark clears
        // once the item completes.
        Assert.Equal(DownloadManager.RefreshResult.Refreshed, await manager.ReplaceLinkAsync(item.Id, fresh, null, null, null));
        await Done(item);
        Assert.Equal(DownloadStatus.Completed, item.Status);
        Assert.False(item.LinkExpired);
        Assert.Equal(data, File.ReadAllBytes(item.FullPath));
    }

    [Fact]
    public async Task No_more_than_MaxConcurrentDownloads_run_at_once_and_priority_goes_first()
    {
        // Two downloads may run at once, and the shared 400 KB/s keeps each 200 KB item active
        // long enough to sample.
        var manager = NewManager(s => { s.MaxConcurrentDownloads = 2; s.GlobalSpeedLimit = 400 * 1024; });
        // Items 0 and 1 start. Items 2 and 3 queue, with 3 at high priority. Item 4 is added
        // paused because StartNow is false. The sizes differ by i bytes.
        var items = Enumerable.Range(0, 5).Select(i => manager.Add(new AddRequest
        {
            Url = _server.Add($"/q{i}.bin", TestServer.RandomBytes(200 * 1024 + i)),
            StartNow = i != 4,
            Priority = i == 3 ? DownloadPriority.High : DownloadPriority.Normal,
        })).ToList();
        Assert.Equal(DownloadStatus.Queued, items[2].Status);
        Assert.Equal(DownloadStatus.Paused, items[4].Status);
        var most = 0;
        // Samples the active count every 10 ms until the four started items complete. Item 4 is
        // left out because it never starts.
        while (items.Take(4).Any(i => i.Status != DownloadStatus.Completed))
        {
            most = Math.Max(most, items.Count(i => i.IsActive));
            await Task.Delay(10);
        }
        // The peak must be exactly 2: never more, and both slots used.
        Assert.Equal(2, most);
        // The high priority item was added after the other waiting one but started first.
        var order = _server.Requests.ToList();
        Assert.True(order.FindIndex(r => r.StartsWith("/q3.bin")) < order.FindIndex(r => r.StartsWith("/q2.bin")));
        // A paused item is not picked up when slots free.
        Assert.Equal(DownloadStatus.Paused, items[4].Status);
    }

    public void Dispose()
    {
        // Blocks on each shutdown because Dispose is synchronous, so every manager a test made
        // stops before the server closes.
        foreach (var m in _managers) m.ShutdownAsync().Wait();
        _server.Dispose();
    }
}
