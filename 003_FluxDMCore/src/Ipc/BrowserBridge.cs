using FluxDM.Core.Models;
using FluxDM.Core.Util;
using FluxDM.Core.Video;

namespace FluxDM.Core.Ipc;

/// <summary>The extension's requests, as the native host forwards them over the app's pipe.</summary>
public sealed class BrowserBridge
{
    /// <summary>The download of one video option: its file name is the title plus the container.</summary>
    public static AddRequest BuildRequest(VideoProbe probe, VideoQualityOption option, string container, string url,
        string? referrer, string? userAgent, string? netscapeCookies) => new()
    {
        Url = url,
        FileName = FileNameHelper.FromTitle(probe.Title) + "." + container,
        Referrer = referrer,
        UserAgent = userAgent,
        NetscapeCookies = netscapeCookies,
        KnownSize = option.SizeEstimate,
        Video = new VideoInfo
        {
            SourceUrl = url,
            Format = option.Id,
            Container = container,
            QualityLabel = option.Label,
            AudioOnly = option.AudioOnly,
            Title = probe.Title,
        },
    };
}
