using FluxDM.Core.Models;

namespace FluxDM.Core;

/// <summary>What the add dialog, the browser and the clipboard hand to the engine.</summary>
public sealed class AddRequest
{
    public string Url { get; set; } = "";
    public string? FileName { get; set; }
    public string? Directory { get; set; }
    public string? Referrer { get; set; }
    public string? UserAgent { get; set; }
    /// <summary>A Cookie header for plain HTTP.</summary>
    public string? Cookies { get; set; }
    /// <summary>The same cookies as a Netscape cookie file, for yt-dlp.</summary>
    public string? NetscapeCookies { get; set; }
    public long? KnownSize { get; set; }
    public string? MimeType { get; set; }
    /// <summary>"mp4" to convert a finished video file; null keeps it as it is.</summary>
    public string? ConvertTo { get; set; }
    /// <summary>0 takes the settings' connection count.</summary>
    public int MaxConnections { get; set; }
    public DownloadPriority Priority { get; set; } = DownloadPriority.Normal;
    public bool StartNow { get; set; } = true;
    public DateTimeOffset? ScheduledAt { get; set; }
    /// <summary>Null for a plain file.</summary>
    public VideoInfo? Video { get; set; }
}
