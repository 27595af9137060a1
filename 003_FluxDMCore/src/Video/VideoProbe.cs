namespace FluxDM.Core.Video;

/// <summary>A page or stream address for yt-dlp, with the browser's headers.</summary>
public sealed class YtDlpRequest
{
    public string Url { get; set; } = "";
    public string? Referrer { get; set; }
    public string? UserAgent { get; set; }
}

/// <summary>One choice of the video dialog.</summary>
public sealed class VideoQualityOption
{
    /// <summary>What yt-dlp gets as its format.</summary>
    public string Id { get; set; } = "";
    /// <summary>"1080p", or "Audio only".</summary>
    public string Label { get; set; } = "";
    public string Detail { get; set; } = "";
    public long? SizeEstimate { get; set; }
    public bool AudioOnly { get; set; }
    /// <summary>mp4 and ts for video, m4a and mp3 for audio, then the source's own container when it is another.</summary>
    public List<string> Containers { get; set; } = new();
}

/// <summary>What yt-dlp found at an address.</summary>
public sealed class VideoProbe
{
    public string Title { get; set; } = "";
    public string? Thumbnail { get; set; }
    public string? Extractor { get; set; }
    /// <summary>Seconds; null when the source does not say.</summary>
    public double? Duration { get; set; }
    public string? Uploader { get; set; }
    /// <summary>The video qualities, best first, then the audio option.</summary>
    public List<VideoQualityOption> Options { get; set; } = new();
    /// <summary>True when formats exist but every one is DRM-protected.</summary>
    public bool HasDrm { get; set; }
}
