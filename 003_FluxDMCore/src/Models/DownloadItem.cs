using System.Text.Json.Serialization;

namespace FluxDM.Core.Models;

/// <summary>
/// Connecting is a short state of its own; the engine itself shows a connecting file as
/// Downloading with Stage "Connecting".
/// </summary>
public enum DownloadStatus { Queued, Connecting, Downloading, Processing, Paused, Completed, Failed, Canceled }

public enum DownloadKind { File, Video }

/// <summary>High is the first member, so sorting by the value puts it first.</summary>
public enum DownloadPriority { High, Normal, Low }

/// <summary>One ranged part of a file download. End is inclusive; -1 means open to the end.</summary>
public sealed class Segment
{
    public long Start { get; set; }
    public long End { get; set; } = -1;
    public long Downloaded { get; set; }
    [JsonIgnore] public bool Active { get; set; }

    [JsonIgnore] public long Length => End < 0 ? -1 : End - Start + 1;
    [JsonIgnore] public bool Done => End >= 0 && Downloaded >= Length;

    public Segment Copy() => (Segment)MemberwiseClone();
}

/// <summary>The last 60 one-second speed samples.</summary>
public sealed class SpeedHistory
{
    private const int Capacity = 60;
    private readonly Queue<double> _samples = new();

    public void Add(double bytesPerSecond)
    {
        lock (_samples)
        {
            _samples.Enqueue(bytesPerSecond);
            if (_samples.Count > Capacity) _samples.Dequeue();
        }
    }

    public double[] Snapshot()
    {
        lock (_samples) return _samples.ToArray();
    }
}

/// <summary>What a video download needs besides the page address: the yt-dlp format and the output.</summary>
public sealed class VideoInfo
{
    /// <summary>The page (or manifest) address yt-dlp reads.</summary>
    public string SourceUrl { get; set; } = "";
    /// <summary>The yt-dlp format selector, e.g. "137+140".</summary>
    public string Format { get; set; } = "";
    /// <summary>mp4, ts, m4a, mp3 or the source's own container.</summary>
    public string Container { get; set; } = "mp4";
    public string QualityLabel { get; set; } = "";
    public bool AudioOnly { get; set; }
    public string Title { get; set; } = "";
}

/// <summary>
/// One download as the engine knows it. The persisted part is saved in DataDir; the live figures
/// (speed, ETA, connections, history) exist only while the app runs.
/// </summary>
public sealed class DownloadItem
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Url { get; set; } = "";
    public string FileName { get; set; } = "";
    public string Directory { get; set; } = "";
    [JsonIgnore] public string FullPath => Path.Combine(Directory, FileName);
    public string Category { get; set; } = "Other";
    public DownloadKind Kind { get; set; }
    public DownloadStatus Status { get; set; }
    public DownloadPriority Priority { get; set; } = DownloadPriority.Normal;
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;
    public DateTimeOffset? CompletedAt { get; set; }
    public DateTimeOffset? ScheduledAt { get; set; }

    public long DownloadedBytes { get; set; }
    /// <summary>0 or less while the size is unknown.</summary>
    public long TotalBytes { get; set; } = -1;
    public bool TotalIsEstimate { get; set; }
    public bool ResumeSupported { get; set; }
    public bool LinkExpired { get; set; }
    public string? Error { get; set; }
    public string? Note { get; set; }

    public string? Referrer { get; set; }
    public string? UserAgent { get; set; }
    /// <summary>
    /// The Cookie header (the Netscape cookie file for a video), encrypted with SecretProtector.
    /// </summary>
    public string? ProtectedCookies { get; set; }
    public string? MimeType { get; set; }
    public string? ConvertTo { get; set; }
    /// <summary>0 takes the settings' connection count.</summary>
    public int MaxConnections { get; set; }
    public VideoInfo? Video { get; set; }
    /// <summary>The ranged parts of a file download; empty until it starts.</summary>
    public List<Segment> Segments { get; set; } = new();
    /// <summary>How often AutoRetryFailed queued it again.</summary>
    public int AutoRetries { get; set; }
    /// <summary>The validator the server sent, so a resume can tell the file did not change.</summary>
    public string? ETag { get; set; }

    // ---- live figures ----
    [JsonIgnore] public double Progress => TotalBytes > 0 ? Math.Min(1, (double)DownloadedBytes / TotalBytes) : -1;
    [JsonIgnore] public double Speed { get; set; }
    [JsonIgnore] public TimeSpan? Eta { get; set; }
    [JsonIgnore] public int ActiveConnections { get; set; }
    /// <summary>Never null; empty when there is nothing to say.</summary>
    [JsonIgnore] public string Stage { get; set; } = "";
    [JsonIgnore] public int StepIndex { get; set; }
    [JsonIgnore] public int StepCount { get; set; }
    /// <summary>0..1 for the current step, -1 when unknown.</summary>
    [JsonIgnore] public double StageProgress { get; set; } = -1;
    [JsonIgnore] public SpeedHistory SpeedHistory { get; } = new();
    [JsonIgnore] public bool IsActive => Status is DownloadStatus.Connecting or DownloadStatus.Downloading or DownloadStatus.Processing;
    [JsonIgnore] public bool IsFinished => Status is DownloadStatus.Completed or DownloadStatus.Canceled;

    /// <summary>A copy of the parts, safe to read while the download writes them.</summary>
    [JsonIgnore]
    public IReadOnlyList<Segment> LiveSegments
    {
        get { lock (Segments) return Segments.Select(s => s.Copy()).ToArray(); }
    }
}
