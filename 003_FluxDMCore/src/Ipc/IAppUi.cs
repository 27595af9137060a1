using FluxDM.Core.Models;
using FluxDM.Core.Video;

namespace FluxDM.Core.Ipc;

/// <summary>What the engine's browser bridge asks of the app's windows.</summary>
public interface IAppUi
{
    void ShowMainWindow();
    void ShowAddDialog(AddRequest request);
    void ShowAddDialogForUrl(string url);
    /// <summary>The add dialog in video mode, with the probe and the choice already made in the page.</summary>
    void ShowVideoDialog(AddRequest context, VideoProbe probe, string optionId, string container);
    void OnVideoQueued(DownloadItem item);
    void OnLinkRefreshed(DownloadItem item);
    /// <summary>The link sent for a download that waited for one is for another file.</summary>
    void OnRefreshDifferentFile(DownloadItem item);
}
