/*
 * Runs the native host as a child process and checks, message by message, what reaches a
 * BrowserBridge over a real DownloadManager and a fake UI. InitializeAsync gives each test a fresh
 * manager, bridge listener, host process and HTTP server, and DisposeAsync tears them down.
 * Replies come back as JSON objects. Other effects are checked through the manager's items, the
 * files in the download folder and the strings that RecordingUi collects. Calls that only open a
 * window can be seen solely through those strings.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using FluxDM.Core;
using FluxDM.Core.Ipc;
using FluxDM.Core.Models;
using FluxDM.Core.Video;

namespace FluxDM.Tests;

/// <summary>The real native host, run as the browser runs it, against a bridge over a real manager.</summary>
[Collection("Pipe")]
public class BrowserBridgeTests : IAsyncLifetime
{
    /// <summary>
    /// Stands in for the app window. Each call becomes one string: the method name plus the value a
    /// test matches on. The strings go in a concurrent queue because the bridge's calls and the
    /// test's reads may run on different threads.
    /// </summary>
    private sealed class RecordingUi : IAppUi
    {
        public readonly ConcurrentQueue<string> Calls = new();
        public void ShowMainWindow() => Calls.Enqueue("ShowMainWindow");
        public void ShowAddDialog(AddRequest request) => Calls.Enqueue("ShowAddDialog " + request.Url);
        public void ShowAddDialogForUrl(string url) => Calls.Enqueue("ShowAddDialogForUrl " + url);
        /// <summary>
        /// Records only the option id and the container, not the request or the probe.
        /// </summary>
        public void ShowVideoDialog(AddRequest context, VideoProbe probe, string optionId, string container)
            => Calls.Enqueue($"ShowVideoDialog {optionId} {container}");
        public void OnVideoQueued(DownloadItem item) => Calls.Enqueue("OnVideoQueued " + item.FileName);
        public void OnLinkRefreshed(DownloadItem item) => Calls.Enqueue("OnLinkRefreshed " + item.FileName);
        public void OnRefreshDifferentFile(DownloadItem item) => Calls.Enqueue("OnRefreshDifferentFile " + item.FileName);
    }

    private readonly TestServer _server = new();
    private readonly RecordingUi _ui = new();
    private readonly CancellationTokenSource _stop = new();
    private readonly string _downloads = TestEnvironment.NewFolder();
    private DownloadManager _manager = null!;
    private Task _listener = Task.CompletedTask;
    private HostProcess _host = null!;

    public Task InitializeAsync()
    {
        // The dialog setting starts off, so addDownload adds an item at once. Auto retry is off,
        // so a failed item stays failed instead of being queued again.
        _manager = new DownloadManager(new AppSettings { DownloadDirectory = _downloads, AutoRetryFailed = false, ShowDialogForBrowserDownloads = false },
            TestEnvironment.NewFolder());
        // The listener runs until _stop is canceled. The host reaches it through the app's pipe,
        // which NativeHostTests also opens, so both classes share the Pipe collection and never
        // run side by side.
        _listener = new BrowserBridge(_manager, _ui).ListenAsync(_stop.Token);
        _host = new HostProcess(HostProcess.AllowedOrigin);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Changes one setting by applying a modified clone, so the rest of the current settings carry
    /// over.
    /// </summary>
    private void DialogSetting(bool on)
    {
        var s = _manager.Settings.Clone();
        s.ShowDialogForBrowserDownloads = on;
        _manager.ApplySettings(s);
    }

    [Fact]
    public async Task Ping_answers_with_the_extension_settings_and_activate_reaches_the_main_window()
    {
        var reply = await _host.AskAsync("""{"type":"ping"}""");
        Assert.True(reply["ok"]!.GetValue<bool>());
        Assert.True(reply["appRunning"]!.GetValue<bool>());
        // False because InitializeAsync turned the dialog setting off, which shows that the reply
        // carries the manager's live settings.
        Assert.False(reply["showDialogForBrowserDownloads"]!.GetValue<bool>());
        Assert.Contains("zip", reply["interceptExtensions"]!.AsArray().Select(e => e!.GetValue<string>()));

        // activate has no payload; its only visible effect is the ShowMainWindow call.
        Assert.True((await _host.AskAsync("""{"type":"activate"}"""))["ok"]!.GetValue<bool>());
        Assert.Contains("ShowMainWindow", _ui.Calls);
    }

    [Fact]
    public async Task AddDownload_adds_at_once_or_opens_the_dialog_as_the_setting_says()
    {
        var data = TestServer.RandomBytes(300 * 1024);
        var url = _server.Add("/b.bin", data);
        // The chosen file name must be the name the file gets in the download folder.
        var reply = await _host.AskAsync(new JsonObject { ["type"] = "addDownload", ["url"] = url, ["fileName"] = "from-browser.bin", ["size"] = data.Length }.ToJsonString());
        Assert.True(reply["ok"]!.GetValue<bool>(), reply.ToJsonString());
        var item = _manager.Items.Single();
        await DownloadManagerTests.WaitFor(() => item.Status == DownloadStatus.Completed);
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(_downloads, "from-browser.bin")));

        // With the setting on, the same kind of request must open the add dialog and leave the
        // item count at one.
        DialogSetting(true);
        await _host.AskAsync(new JsonObject { ["type"] = "addDownload", ["url"] = url }.ToJsonString());
        Assert.Contains("ShowAddDialog " + url, _ui.Calls);
        Assert.Single(_manager.Items);
    }

    [Fact]
    public async Task A_fresh_link_for_a_waiting_download_refreshes_it()
    {
        var data = TestServer.RandomBytes(200 * 1024);
        // StartNow false leaves the item waiting. The referrer gives BeginRefresh a value to
        // return, so the item then waits for a fresh link.
        var item = _manager.Add(new AddRequest { Url = _server.Add("/old.bin", data), Referrer = _server.BaseUrl + "/page", StartNow = false });
        Assert.NotNull(_manager.BeginRefresh(item.Id));

        var fresh = _server.Add("/new.bin", data);
        // The new URL comes with the waiting item's file name. The bridge therefore treats it as a
        // fresh link for that item, not a new download: the item keeps its identity and takes the
        // new URL.
        var reply = await _host.AskAsync(new JsonObject { ["type"] = "addDownload", ["url"] = fresh, ["fileName"] = "old.bin" }.ToJsonString());
        Assert.True(reply["ok"]!.GetValue<bool>());
        Assert.Contains("OnLinkRefreshed old.bin", _ui.Calls);
        await DownloadManagerTests.WaitFor(() => item.Status == DownloadStatus.Completed);
        Assert.Equal(fresh, item.Url);
    }

    [Fact]
    public async Task ProbeVideo_then_downloadVideo_queues_the_video()
    {
        var url = Media.ServeHls(_server);
        var probe = await _host.AskAsync(new JsonObject { ["type"] = "probeVideo", ["url"] = url }.ToJsonString());
        Assert.True(probe["ok"]!.GetValue<bool>(), probe.ToJsonString());
        // Option index 1 is expected to be the 320x180 variant, as the 180p label checked at the
        // end confirms.
        var option = probe["options"]![1]!["id"]!.GetValue<string>();

        // An unknown probe id and a known id without optionId each give their own error text. Both
        // are checked before the real request.
        var expired = await _host.AskAsync("""{"type":"downloadVideo","id":"nope","optionId":"x"}""");
        Assert.Equal("This video selection expired.", expired["error"]!.GetValue<string>());
        var noOption = await _host.AskAsync(new JsonObject { ["type"] = "downloadVideo", ["id"] = probe["id"]!.GetValue<string>() }.ToJsonString());
        Assert.Equal("No format selected.", noOption["error"]!.GetValue<string>());

        var reply = await _host.AskAsync(new JsonObject
        {
            ["type"] = "downloadVideo", ["id"] = probe["id"]!.GetValue<string>(), ["optionId"] = option, ["container"] = "mp4",
        }.ToJsonString());
        Assert.True(reply["ok"]!.GetValue<bool>(), reply.ToJsonString());
        Assert.Contains("OnVideoQueued master.mp4", _ui.Calls);
        var item = _manager.Items.Single();
        // Allows up to 120 seconds for the video item to finish or fail, far more than the default
        // wait.
        await DownloadManagerTests.WaitFor(() => item.Status is DownloadStatus.Completed or DownloadStatus.Failed, 120);
        Assert.Equal(DownloadStatus.Completed, item.Status);
        Assert.Equal("180p", item.Video!.QualityLabel);
    }

    /// <summary>
    /// Kills the host first, then stops and awaits the bridge listener. Only after that does it
    /// shut the manager down and stop the HTTP server, so nothing still handling a request outlives
    /// what it uses.
    /// </summary>
    public async Task DisposeAsync()
    {
        await _host.DisposeAsync();
        _stop.Cancel();
        await _listener;
        await _manager.ShutdownAsync();
        _server.Dispose();
    }
}
