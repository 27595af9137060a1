using System.Net;
using Microsoft.Win32.SafeHandles;
using FluxDM.Core.Engine;
using FluxDM.Core.Models;
using FluxDM.Core.Util;
using FluxDM.Core.Video;

namespace FluxDM.Core;

/// <summary>
/// The engine: the list of downloads, the queue, the transfers and their live figures. The list is
/// saved in the data folder and read again by the next manager.
/// </summary>
public sealed class DownloadManager
{
    public enum RefreshResult { Refreshed, DifferentFile, Invalid }

    private const string WaitingForLink = "Waiting for a fresh link";
    private const long MinSegmentSize = 256 * 1024;
    private const int AutoRetryLimit = 3;
    private static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(30);

    private readonly object _gate = new();
    private readonly object _saveGate = new();
    private readonly List<DownloadItem> _items;
    private readonly Dictionary<Guid, Job> _jobs = new();
    private readonly string _listFile;
    private readonly SpeedLimiter _limiter;
    private readonly Timer _timer;
    private int _ticking, _ticks;
    private bool _dirty, _stopped;

    /// <summary>The settings in force; ApplySettings replaces them.</summary>
    public AppSettings Settings { get; private set; }
    /// <summary>The client every transfer and probe uses; it leaves compression and cookies to the engine.</summary>
    public HttpClient Http { get; }
    /// <summary>Raised on a worker thread when a download has completed.</summary>
    public event Action<DownloadItem>? Completed;

    public IReadOnlyList<DownloadItem> Items { get { lock (_gate) return _items.ToArray(); } }

    /// <param name="dataDir">Where the list is kept; the app's DataDir unless given.</param>
    public DownloadManager(AppSettings settings, string? dataDir = null)
    {
        Settings = settings;
        _listFile = Path.Combine(dataDir ?? AppPaths.DataDir, "downloads.json");
        Http = new HttpClient(new SocketsHttpHandler
        {
            AutomaticDecompression = DecompressionMethods.None,
            UseCookies = false,
            ConnectTimeout = TimeSpan.FromSeconds(30),
            MaxConnectionsPerServer = 256,
        }) { Timeout = Timeout.InfiniteTimeSpan };
        _limiter = new SpeedLimiter(() => Settings.GlobalSpeedLimit);

        _items = JsonStore.Load<List<DownloadItem>>(_listFile) ?? new();
        foreach (var item in _items.Where(i => i.IsActive))
            // Interrupted by the last exit: queued again, or kept paused with its bytes.
            item.Status = settings.AutoResumeOnStartup ? DownloadStatus.Queued : DownloadStatus.Paused;
        _timer = new Timer(_ => Tick(), null, 1000, 1000);
        Pump();
    }

    private sealed class Job
    {
        public readonly CancellationTokenSource Cts = new();
        public Task Task = Task.CompletedTask;
        /// <summary>Set when the stop is a cancel or a removal: the partial file goes too.</summary>
        public bool DiscardPartial;
        public long LastBytes;
    }

    // ---- the list ----------------------------------------------------------

    public DownloadItem Add(AddRequest request)
    {
        if (!UrlValidator.IsHttpUrl(request.Url))
            throw new DownloadException("Only http:// and https:// links can be downloaded.");
        var name = string.IsNullOrWhiteSpace(request.FileName)
            ? HttpProber.NameFromUrl(request.Url) : FileNameHelper.Sanitize(request.FileName);
        var category = request.Video is { } v ? (v.AudioOnly ? "Music" : "Video") : FileNameHelper.CategoryFor(name);
        var directory = string.IsNullOrWhiteSpace(request.Directory) ? Settings.DownloadDirectory : request.Directory;
        if (Settings.SortIntoCategoryFolders) directory = Path.Combine(directory, category);
        var waits = !request.StartNow && request.ScheduledAt is null;
        var item = new DownloadItem
        {
            Url = request.Url.Trim(),
            Directory = directory,
            Category = category,
            Kind = request.Video is null ? DownloadKind.File : DownloadKind.Video,
            Priority = request.Priority,
            Status = waits ? DownloadStatus.Paused : DownloadStatus.Queued,
            ScheduledAt = request.StartNow ? null : request.ScheduledAt,
            TotalBytes = request.KnownSize ?? -1,
            TotalIsEstimate = request.Video is not null,
            Referrer = request.Referrer,
            UserAgent = request.UserAgent,
            ProtectedCookies = SecretProtector.Protect(request.Video is null ? request.Cookies : request.NetscapeCookies),
            MimeType = request.MimeType,
            ConvertTo = request.ConvertTo,
            MaxConnections = request.MaxConnections,
            Video = request.Video,
        };
        lock (_gate)
        {
            item.FileName = UniqueName(item, name);
            _items.Add(item);
        }
        Save();
        Pump();
        return item;
    }

    public DownloadItem? Find(Guid id) { lock (_gate) return _items.FirstOrDefault(i => i.Id == id); }

    /// <summary>Another item for the same address, or null.</summary>
    public DownloadItem? FindDuplicate(string url, Guid? except)
    {
        url = url.Trim();
        lock (_gate)
            return _items.FirstOrDefault(i => i.Id != except && (i.Url == url || i.Video?.SourceUrl == url));
    }

    public void Remove(Guid id, bool deleteFile)
    {
        lock (_gate)
        {
            if (Find(id) is not { } item) return;
            _items.Remove(item);
            if (!Stop(item, discard: true)) Discard(item);
            if (deleteFile) TryDelete(item.FullPath);
        }
        Save();
    }

    // ---- commands ----------------------------------------------------------

    public void Pause(Guid id)
    {
        lock (_gate)
        {
            if (Find(id) is not { } item || !(item.IsActive || item.Status == DownloadStatus.Queued)) return;
            Stop(item, discard: false);
            Set(item, DownloadStatus.Paused, "");
        }
    }

    public void Resume(Guid id)
    {
        lock (_gate)
        {
            if (Find(id) is not { } item || item.Status is not (DownloadStatus.Paused or DownloadStatus.Failed or DownloadStatus.Canceled)) return;
            item.AutoRetries = 0;
            item.ScheduledAt = null;
            Set(item, DownloadStatus.Queued, "");
        }
        Pump();
    }

    /// <summary>Stops the download and deletes what it had downloaded.</summary>
    public void Cancel(Guid id)
    {
        lock (_gate)
        {
            if (Find(id) is not { } item || item.Status is DownloadStatus.Completed or DownloadStatus.Canceled) return;
            if (!Stop(item, discard: true)) Discard(item);
            Set(item, DownloadStatus.Canceled, "");
        }
    }

    /// <summary>Starts the item at once, past the concurrency limit and its schedule.</summary>
    public void StartNow(Guid id)
    {
        lock (_gate)
        {
            if (Find(id) is not { } item || _jobs.ContainsKey(item.Id)
                || item.Status is not (DownloadStatus.Queued or DownloadStatus.Paused or DownloadStatus.Failed)) return;
            Start(item);
        }
    }

    public void SetPriority(Guid id, DownloadPriority priority)
    {
        lock (_gate)
        {
            if (Find(id) is not { } item) return;
            item.Priority = priority;
            _dirty = true;
        }
        Pump();
    }

    public void PauseAll()
    {
        foreach (var item in Items) Pause(item.Id);
    }

    public void ResumeAll()
    {
        foreach (var item in Items) Resume(item.Id);
    }

    /// <summary>New settings for everything from now on: the limit, the queue and the retries of running downloads too.</summary>
    public void ApplySettings(AppSettings settings)
    {
        Settings = settings;
        Pump();
    }

    /// <summary>
    /// Stops the item to wait for a fresh link from its page, and returns the page to reopen (the
    /// referrer); null when there is none.
    /// </summary>
    public string? BeginRefresh(Guid id)
    {
        lock (_gate)
        {
            if (Find(id) is not { } item || item.IsFinished || !UrlValidator.IsHttpUrl(item.Referrer)) return null;
            Stop(item, discard: false);
            Set(item, DownloadStatus.Paused, WaitingForLink);
            return item.Referrer;
        }
    }

    /// <summary>The items that wait for a fresh link, the latest first.</summary>
    public IReadOnlyList<DownloadItem> WaitingForFreshLink()
    {
        lock (_gate)
            return _items.Where(i => i.Status == DownloadStatus.Paused && i.Stage == WaitingForLink).Reverse().ToArray();
    }

    /// <summary>
    /// Takes a new address for the same file: the same size continues from the bytes already
    /// there; another size is another file and changes nothing.
    /// </summary>
    public async Task<RefreshResult> ReplaceLinkAsync(Guid id, string url, string? referrer, string? userAgent, string? cookies)
    {
        if (Find(id) is not { } item || !UrlValidator.IsHttpUrl(url)) return RefreshResult.Invalid;
        var candidate = new DownloadItem
        {
            Url = url.Trim(),
            Referrer = referrer ?? item.Referrer,
            UserAgent = userAgent ?? item.UserAgent,
            ProtectedCookies = cookies is null ? item.ProtectedCookies : SecretProtector.Protect(cookies),
        };
        ProbeResult? probe = null;
        if (item.Kind == DownloadKind.File)
        {
            try { probe = await HttpProber.ProbeAsync(Http, candidate, CancellationToken.None); }
            catch (Exception ex) when (ex is HttpRequestException or IOException or DownloadException)
            {
                return RefreshResult.Invalid;
            }
            if (probe.IsWebPage) return RefreshResult.Invalid;
            if (item.TotalBytes > 0 && probe.Size != item.TotalBytes) return RefreshResult.DifferentFile;
        }
        lock (_gate)
        {
            Stop(item, discard: false);
            item.Url = candidate.Url;
            if (item.Video is not null) item.Video.SourceUrl = candidate.Url;
            item.Referrer = candidate.Referrer;
            item.UserAgent = candidate.UserAgent;
            item.ProtectedCookies = candidate.ProtectedCookies;
            if (probe is not null) item.ETag = probe.ETag;
            item.LinkExpired = false;
            item.AutoRetries = 0;
            item.ScheduledAt = null;
            Set(item, DownloadStatus.Queued, "");
        }
        Pump();
        return RefreshResult.Refreshed;
    }

    /// <summary>At exit: stops every transfer, keeping its bytes, and saves the list. The
    /// interrupted downloads keep their state in the file, so the next start knows them.</summary>
    public async Task ShutdownAsync()
    {
        Task[] running;
        lock (_gate)
        {
            _stopped = true;
            running = _jobs.Values.Select(j => { j.Cts.Cancel(); return j.Task; }).ToArray();
        }
        await _timer.DisposeAsync();
        await Task.WhenAny(Task.WhenAll(running), Task.Delay(TimeSpan.FromSeconds(10)));
        Save();
    }

    // ---- the queue ---------------------------------------------------------

    /// <summary>Starts queued items, higher priority first, while there is room.</summary>
    private void Pump()
    {
        lock (_gate)
        {
            if (_stopped) return;
            var now = DateTimeOffset.Now;
            var ready = _items
                .Where(i => i.Status == DownloadStatus.Queued && !_jobs.ContainsKey(i.Id) && (i.ScheduledAt is null || i.ScheduledAt <= now))
                .OrderBy(i => i.Priority).ThenBy(i => i.CreatedAt).ToList();
            foreach (var item in ready)
            {
                if (_jobs.Count >= Settings.MaxConcurrentDownloads) break;
                Start(item);
            }
        }
    }

    /// <summary>Under _gate.</summary>
    private void Start(DownloadItem item)
    {
        var job = new Job { LastBytes = item.DownloadedBytes };
        _jobs[item.Id] = job;
        item.ScheduledAt = null;
        item.Error = null;
        Set(item, DownloadStatus.Downloading, "Connecting");
        job.Task = Task.Run(() => RunAsync(item, job));
    }

    /// <summary>Under _gate. True when a transfer was running and has been told to stop.</summary>
    private bool Stop(DownloadItem item, bool discard)
    {
        if (!_jobs.TryGetValue(item.Id, out var job)) return false;
        job.DiscardPartial |= discard;
        job.Cts.Cancel();
        return true;
    }

    private void Set(DownloadItem item, DownloadStatus status, string stage)
    {
        item.Status = status;
        item.Stage = stage;
        _dirty = true;
    }

    private async Task RunAsync(DownloadItem item, Job job)
    {
        var ct = job.Cts.Token;
        try
        {
            Directory.CreateDirectory(item.Directory);
            if (item.Kind == DownloadKind.Video) MoveIntoPlace(item, await YtDlp.DownloadAsync(item, ct));
            else
            {
                await DownloadFileAsync(item, ct);
                if (item.ConvertTo == "mp4") await ConvertAsync(item, ct);
            }
            lock (_gate)
            {
                if (ct.IsCancellationRequested) return;
                item.CompletedAt = DateTimeOffset.Now;
                item.AutoRetries = 0;
                Set(item, DownloadStatus.Completed, "");
            }
            Completed?.Invoke(item);
        }
        catch (Exception) when (ct.IsCancellationRequested)
        {
            if (job.DiscardPartial) Discard(item);
        }
        catch (Exception ex)
        {
            Fail(item, ex);
        }
        finally
        {
            lock (_gate)
            {
                if (_jobs.TryGetValue(item.Id, out var current) && current == job) _jobs.Remove(item.Id);
                item.Speed = 0;
                item.Eta = null;
                item.ActiveConnections = 0;
                foreach (var s in item.Segments) s.Active = false;
                _dirty = true;
            }
            Pump();
        }
    }

    private void Fail(DownloadItem item, Exception ex)
    {
        lock (_gate)
        {
            item.Error = ex is DownloadException or IOException or HttpRequestException
                ? ex.Message : "Unexpected error: " + ex.Message;
            if (ex is not DownloadException and not IOException) Log.Error($"Download {item.Id} failed", ex);
            // An expired link waits for a fresh one; retrying it would only fail again.
            if (Settings.AutoRetryFailed && !item.LinkExpired && item.AutoRetries < AutoRetryLimit)
            {
                item.AutoRetries++;
                item.ScheduledAt = DateTimeOffset.Now.AddSeconds(30 * item.AutoRetries);
                Set(item, DownloadStatus.Queued, $"Waiting to retry ({item.AutoRetries}/{AutoRetryLimit})");
            }
            else Set(item, DownloadStatus.Failed, "");
        }
    }

    /// <summary>Once a second: the live figures, the schedule and, now and then, the list file.</summary>
    private void Tick()
    {
        if (Interlocked.Exchange(ref _ticking, 1) == 1) return;
        try
        {
            bool save;
            lock (_gate)
            {
                foreach (var (id, job) in _jobs)
                {
                    if (Find(id) is not { } item) continue;
                    var bytes = item.DownloadedBytes;
                    if (item.Kind == DownloadKind.File)
                    {
                        var now = Math.Max(0, bytes - job.LastBytes);
                        // A light smoothing keeps the figure steady without lagging far behind.
                        item.Speed = item.Speed <= 0 ? now : item.Speed * 0.5 + now * 0.5;
                        item.Eta = item.Speed > 0 && item.TotalBytes > 0
                            ? TimeSpan.FromSeconds((item.TotalBytes - bytes) / item.Speed) : null;
                        lock (item.Segments) item.ActiveConnections = item.Segments.Count(s => s.Active);
                    }
                    job.LastBytes = bytes;
                    item.SpeedHistory.Add(item.Speed);
                }
                save = _dirty || (_jobs.Count > 0 && ++_ticks % 5 == 0);
            }
            Pump();
            if (save) Save();
        }
        finally { _ticking = 0; }
    }

    private void Save()
    {
        lock (_saveGate)
        {
            try
            {
                DownloadItem[] snapshot;
                lock (_gate) { snapshot = _items.ToArray(); _dirty = false; }
                JsonStore.Save(_listFile, snapshot);
            }
            catch (Exception ex) { Log.Warn("Saving the download list failed: " + ex.Message); }
        }
    }

    // ---- files -------------------------------------------------------------

    private static string PartPath(DownloadItem item) => item.FullPath + ".part";

    /// <summary>Deletes the partial file and forgets its bytes.</summary>
    private static void Discard(DownloadItem item)
    {
        TryDelete(PartPath(item));
        if (item.Kind == DownloadKind.Video) YtDlp.DeletePartials(item);
        lock (item.Segments) item.Segments.Clear();
        item.DownloadedBytes = 0;
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch (Exception ex) { Log.Warn($"Could not delete {path}: {ex.Message}"); }
    }

    /// <summary>
    /// Under _gate. The name, or "name (n).ext", that no file, partial file or other download in
    /// the item's folder holds.
    /// </summary>
    private string UniqueName(DownloadItem item, string name)
    {
        var stem = Path.GetFileNameWithoutExtension(name);
        var ext = Path.GetExtension(name);
        for (var n = 1; ; n++)
        {
            var path = Path.Combine(item.Directory, name);
            if (!File.Exists(path) && !File.Exists(path + ".part")
                && !_items.Any(i => i.Id != item.Id && i.Status != DownloadStatus.Canceled
                                    && string.Equals(i.FullPath, path, StringComparison.OrdinalIgnoreCase)))
                return name;
            name = $"{stem} ({n}){ext}";
        }
    }

    private sealed class RestartException(string reason) : Exception(reason);

    /// <summary>
    /// A file download. When the file on the server turns out to have changed, it starts over,
    /// three times at most.
    /// </summary>
    private async Task DownloadFileAsync(DownloadItem item, CancellationToken ct)
    {
        // Stopped while converting: the file itself is already in place.
        if (item.TotalBytes > 0 && item.DownloadedBytes == item.TotalBytes && File.Exists(item.FullPath) && !File.Exists(PartPath(item)))
            return;
        for (var restarts = 0; ; restarts++)
        {
            try
            {
                await TransferAsync(item, ct);
                return;
            }
            catch (RestartException restart)
            {
                if (restarts == 3) throw new DownloadException("The file keeps changing on the server: " + restart.Message);
                Log.Info($"Restarting {item.FileName}: {restart.Message}");
                Discard(item);
                item.TotalBytes = -1;
                item.ETag = null;
            }
        }
    }

    private async Task TransferAsync(DownloadItem item, CancellationToken ct)
    {
        var resuming = item.DownloadedBytes > 0 && item.Segments.Count > 0;
        ProbeResult probe;
        try { probe = await WithRetriesAsync(item, () => HttpProber.ProbeAsync(Http, item, ct), ct); }
        catch (HttpStatusException e) when (e.StatusCode is 403 or 410 && resuming) { throw Expired(item, e.StatusCode); }

        if (resuming)
        {
            if (probe.IsWebPage && item.MimeType is not ("text/html" or "application/xhtml+xml"))
            {
                item.LinkExpired = true;
                throw new DownloadException("The link now opens a web page instead of the file; it has probably expired. Refresh the link to continue.");
            }
            if (!probe.ResumeSupported) throw new RestartException("server does not support resuming");
            if (item.TotalBytes > 0 && probe.Size != item.TotalBytes) throw new RestartException("the file size changed on the server");
            if (item.ETag is not null && probe.ETag is not null && item.ETag != probe.ETag)
                throw new RestartException("the file changed on the server (ETag)");
        }
        else
        {
            Discard(item);
            item.TotalBytes = probe.Size;
            item.ResumeSupported = probe.ResumeSupported;
            item.ETag = probe.ETag;
            item.MimeType ??= probe.MimeType;
            lock (_gate)
            {
                // A name the server gives replaces the one taken from the address, not one the user chose.
                if (probe.NameFromServer && item.FileName == UniqueName(item, HttpProber.NameFromUrl(item.Url)))
                {
                    item.FileName = UniqueName(item, probe.FileName);
                    item.Category = FileNameHelper.CategoryFor(item.FileName);
                }
            }
            PlanSegments(item);
        }

        using (var file = File.OpenHandle(PartPath(item), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite, FileOptions.Asynchronous))
        {
            item.Stage = "";
            Segment[] open;
            lock (item.Segments) open = item.Segments.Where(s => !s.Done).ToArray();
            await Task.WhenAll(open.Select(s => RunSegmentAsync(item, file, s, ct)));
        }
        ct.ThrowIfCancellationRequested();

        if (item.TotalBytes <= 0) item.TotalBytes = item.DownloadedBytes;
        else if (item.DownloadedBytes != item.TotalBytes)
            throw new DownloadException("Internal error: downloaded size does not match the file size.");
        MoveIntoPlace(item, PartPath(item));
    }

    /// <summary>Never over an existing file: a file that appeared meanwhile gives this one another name.</summary>
    private void MoveIntoPlace(DownloadItem item, string finished)
    {
        lock (_gate)
        {
            if (File.Exists(item.FullPath)) item.FileName = UniqueName(item, item.FileName);
            File.Move(finished, item.FullPath);
        }
    }

    /// <summary>
    /// ConvertTo "mp4": ffmpeg makes the .mp4 while the item shows Processing, and the source goes.
    /// A conversion that fails keeps the downloaded file as it is, with a note.
    /// </summary>
    private async Task ConvertAsync(DownloadItem item, CancellationToken ct)
    {
        string target;
        lock (_gate)
        {
            Set(item, DownloadStatus.Processing, "Analyzing streams");
            target = Path.Combine(item.Directory, UniqueName(item, Path.ChangeExtension(item.FileName, ".mp4")));
        }
        item.StageProgress = -1;
        try
        {
            await Ffmpeg.ConvertToMp4Async(item.FullPath, target, Settings.UseHardwareAcceleration,
                stage => item.Stage = stage, p => item.StageProgress = p, ct);
        }
        catch (DownloadException ex) when (!ct.IsCancellationRequested)
        {
            item.Note = "Kept the original format: " + ex.Message;
            return;
        }
        TryDelete(item.FullPath);
        item.FileName = Path.GetFileName(target);
        item.Category = FileNameHelper.CategoryFor(item.FileName);
        item.DownloadedBytes = item.TotalBytes = new FileInfo(target).Length;
    }

    /// <summary>Equal parts for the connections a resumable file of known size can use; else one stream.</summary>
    private void PlanSegments(DownloadItem item)
    {
        var total = item.TotalBytes;
        var wanted = item.MaxConnections > 0 ? item.MaxConnections : Settings.MaxConnectionsPerDownload;
        var count = item.ResumeSupported && total > 0 ? (int)Math.Clamp(Math.Min(wanted, total / MinSegmentSize), 1, 32) : 1;
        lock (item.Segments)
        {
            item.Segments.Clear();
            if (total <= 0) { item.Segments.Add(new Segment()); return; }
            var size = total / count;
            for (var i = 0; i < count; i++)
                item.Segments.Add(new Segment { Start = i * size, End = i == count - 1 ? total - 1 : (i + 1) * size - 1 });
        }
    }

    private static DownloadException Expired(DownloadItem item, int status)
    {
        item.LinkExpired = true;
        return new DownloadException($"The link has expired or is no longer allowed (HTTP {status}). Refresh the link to continue.");
    }

    /// <summary>
    /// Runs a network step again after a dropped connection, up to MaxRetries times, with Stage
    /// "Reconnecting (n/m)" meanwhile. A 4xx answer is final.
    /// </summary>
    private async Task<T> WithRetriesAsync<T>(DownloadItem item, Func<Task<T>> step, CancellationToken ct)
    {
        for (var attempt = 1; ; attempt++)
        {
            try { return await step(); }
            catch (Exception ex) when (!ct.IsCancellationRequested && attempt <= Settings.MaxRetries
                && ex is IOException or HttpRequestException or HttpStatusException { StatusCode: >= 500 or 429 })
            {
                item.Stage = $"Reconnecting ({attempt}/{Settings.MaxRetries})";
                Log.Info($"{item.FileName}: {ex.Message}; reconnecting ({attempt}/{Settings.MaxRetries})");
                await Task.Delay(TimeSpan.FromSeconds(Math.Min(attempt, 10)), ct);
            }
        }
    }

    private Task RunSegmentAsync(DownloadItem item, SafeFileHandle file, Segment segment, CancellationToken ct)
        => WithRetriesAsync(item, async () =>
        {
            try { await ReceiveAsync(item, file, segment, ct); }
            catch (HttpStatusException e) when (e.StatusCode is 403 or 410 && item.DownloadedBytes > 0)
            {
                throw Expired(item, e.StatusCode);
            }
            return true;
        }, ct);

    /// <summary>One connection: the segment's remaining range, written at its place in the partial file.</summary>
    private async Task ReceiveAsync(DownloadItem item, SafeFileHandle file, Segment segment, CancellationToken ct)
    {
        if (!item.ResumeSupported && segment.Downloaded > 0)
        {
            // A plain stream cannot go on from the middle: it starts over.
            lock (item.Segments) { item.DownloadedBytes -= segment.Downloaded; segment.Downloaded = 0; }
        }
        var offset = segment.Start + segment.Downloaded;
        using var request = HttpProber.NewRequest(item);
        if (item.ResumeSupported)
            request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(offset, segment.End >= 0 ? segment.End : null);
        using var response = await HttpProber.SendAsync(Http, request, ct);
        if (item.ResumeSupported)
        {
            if (response.StatusCode != HttpStatusCode.PartialContent) throw new RestartException("the server ignored the range request");
            if (response.Content.Headers.ContentRange?.From != offset) throw new RestartException("the server returned a different byte range");
        }

        await using var body = await response.Content.ReadAsStreamAsync(ct);
        using var idle = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var buffer = new byte[64 * 1024];
        segment.Active = true;
        try
        {
            while (true)
            {
                var want = Math.Min(buffer.Length, _limiter.ChunkSize);
                if (segment.End >= 0) want = (int)Math.Min(want, segment.End + 1 - segment.Start - segment.Downloaded);
                if (want <= 0) break;
                idle.CancelAfter(ReadTimeout);
                int n;
                try { n = await body.ReadAsync(buffer.AsMemory(0, want), idle.Token); }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    throw new IOException($"No data received for {(int)ReadTimeout.TotalSeconds} seconds.");
                }
                if (n == 0) break;
                await RandomAccess.WriteAsync(file, buffer.AsMemory(0, n), segment.Start + segment.Downloaded, ct);
                lock (item.Segments) { segment.Downloaded += n; item.DownloadedBytes += n; }
                if (item.Stage.Length > 0) item.Stage = "";
                await _limiter.WaitAsync(n, ct);
            }
        }
        finally { segment.Active = false; }

        if (segment.End < 0) segment.End = segment.Start + segment.Downloaded - 1;   // the stream's end is the file's end
        else if (!segment.Done) throw new IOException("The server closed the connection before the part was complete.");
    }
}
