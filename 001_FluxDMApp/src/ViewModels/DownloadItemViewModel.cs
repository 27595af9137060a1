/*
 * Wraps one DownloadItem owned by a DownloadManager and turns its state into the texts, flags and
 * numbers a list row and a details view bind to. The constructor calls Refresh once; nothing
 * updates by itself after that, so the owner must call Refresh again whenever the item changes.
 * Refresh sets every field from the item in a fixed order, because the combined lines (DetailLine,
 * CompactLine, StatusLine, RightText) are built from texts set earlier in the same pass. The
 * commands act by Id through the manager and ask for confirmation before deleting a file or
 * starting a different file over. Failures to open a file, folder or page are reported by toast or
 * log, or dropped in the clipboard case, instead of escaping to the caller.
 */
using System.Collections.Generic;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FluxDM.Core;
using FluxDM.Core.Models;
using FluxDM.Core.Util;
using FluxDM.App.Services;
using FluxDM.App.Views;
using Dialog = Wpf.Ui.Controls.MessageBox;
using MessageBoxResult = Wpf.Ui.Controls.MessageBoxResult;

namespace FluxDM.App.ViewModels;

/// Live view of a download, read from the model so the UI shows exactly what the manager knows.
public sealed partial class DownloadItemViewModel : ObservableObject
{
    /// <summary>
    /// The model read on every Refresh; the commands here never write to it and route all changes
    /// through _manager.
    /// </summary>
    public DownloadItem Item { get; }
    private readonly DownloadManager _manager;

    [ObservableProperty] private string _fileName = "";
    [ObservableProperty] private string _category = "Other";
    [ObservableProperty] private string _fileType = "";
    [ObservableProperty] private DownloadStatus _status;
    [ObservableProperty] private StatusKind _kind;
    [ObservableProperty] private string _statusText = "";
    /// <summary>
    /// Rounded to one decimal in Refresh, and set to 0 when the percentage is unknown.
    /// </summary>
    [ObservableProperty] private double _progress;      // 0-100, for the bar
    [ObservableProperty] private bool   _isIndeterminate;
    [ObservableProperty] private string _percentText = "";
    [ObservableProperty] private string _sizeText = "";
    [ObservableProperty] private string _speedText = "";
    [ObservableProperty] private string _etaText = "";
    [ObservableProperty] private bool   _isActive;
    [ObservableProperty] private string _connectionsText = "";
    [ObservableProperty] private bool   _canPause, _canResume;
    [ObservableProperty] private bool   _isCompleted, _isFailed;
    /// <summary>
    /// Changing StageText also raises ShowStage, which is computed and has no field of its own.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(ShowStage))] private string _stageText = "";
    [ObservableProperty] private string _detailLine = "";
    [ObservableProperty] private string _compactLine = "";
    /// <summary>
    /// SpeedSamples and Segments are only replaced while the item is active, so after it stops they
    /// keep the last snapshot.
    /// </summary>
    [ObservableProperty] private double[] _speedSamples = [];
    [ObservableProperty] private IReadOnlyList<Segment> _segments = [];
    [ObservableProperty] private string _errorText = "";

    public DownloadItemViewModel(DownloadItem item, DownloadManager manager)
    {
        Item = item;
        _manager = manager;
        Refresh();
    }

    public Guid Id => Item.Id;
    public DateTimeOffset CreatedAt => Item.CreatedAt;
    /// <summary>
    /// Not an observable field, so Refresh raises its change notice by hand at the end.
    /// </summary>
    public DateTimeOffset SortDate => Item.CompletedAt ?? Item.CreatedAt;
    /// <summary>
    /// Only video items show the stage here, even though non-video items also fill StageText while
    /// active.
    /// </summary>
    public bool ShowStage => IsVideo && !string.IsNullOrEmpty(StageText);
    [ObservableProperty] private string _dateText = "";
    [ObservableProperty] private string _qualityText = "";
    [ObservableProperty] private string _startedText = "";
    /// <summary>
    /// Compares the calendar date with the local today: the same day gives the "Date.Today" text
    /// with the time, one day back gives "Date.Yesterday" with the time, and anything older gives
    /// the plain date without a time.
    /// </summary>
    private static string FriendlyDate(DateTime dt)
    {
        var time = Loc.Time(new DateTimeOffset(dt));
        if (dt.Date == DateTime.Today) return Loc.F("Date.Today", time);
        if (dt.Date == DateTime.Today.AddDays(-1)) return Loc.F("Date.Yesterday", time);
        return Loc.Date(dt);
    }
    /// <summary>
    /// For videos this prefers the source page URL over the item's own Url, so CopyUrl copies the
    /// page.
    /// </summary>
    public string Url => Item.Video?.SourceUrl ?? Item.Url;
    public string FullPath => Item.FullPath;
    public string Directory => Item.Directory;
    public bool IsVideo => Item.Kind == DownloadKind.Video;
    /// <summary>
    /// CanCancel notifies this property, so the map hides as soon as an item completes or is
    /// canceled.
    /// </summary>
    public bool ShowConnectionMap => !IsVideo && CanCancel;
    public double SpeedValue => Item.Speed;
    [ObservableProperty] private int _connections;
    [ObservableProperty] private bool _resumable;
    [ObservableProperty] private long _totalBytes;
    [ObservableProperty] private string _statusLine = "";
    [ObservableProperty] private string _sizePairText = "";     // "120 MB / 240 MB" while it runs
    [ObservableProperty] private string _totalSizeText = "";    // "240 MB"
    [ObservableProperty] private string _rightText = "";        // ETA while it runs, status otherwise
    [ObservableProperty][NotifyPropertyChangedFor(nameof(ShowConnectionMap))] private bool _canCancel;
    [ObservableProperty] private string _friendlyDateText = "";
    [ObservableProperty] private bool _linkExpired;
    [ObservableProperty] private bool _canRefreshLink;
    [ObservableProperty] private string _noteText = "";

    public void Refresh()
    {
        var it = Item;

        FileName = it.FileName;
        // A video whose container is m4a or mp3 counts as Music, any other video as Video, and
        // every other item keeps the model's category.
        Category = it.Kind == DownloadKind.Video && it.Video?.Container is "m4a" or "mp3" ? "Music"
                 : it.Kind == DownloadKind.Video ? "Video" : it.Category;
        // For example "clip.mkv" gives "MKV".
        var ext = Path.GetExtension(it.FileName).TrimStart('.').ToUpperInvariant();
        var key = Loc.T("Category." + Category);
        // With no extension the localized category name is used; a lookup result still starting
        // with "Category." is treated as untranslated, and the raw category shows instead.
        FileType = string.IsNullOrEmpty(ext)
            ? (key.StartsWith("Category.") ? Category : key)   // no translation for this category
            : ext;
        Status = it.Status;
        QualityText = it.Video?.QualityLabel is { } q ? Loc.Stage(q) : "";

        // Any status not listed above falls through to Canceled.
        Kind = it.Status switch
        {
            DownloadStatus.Downloading  => StatusKind.Active,
            DownloadStatus.Processing   => StatusKind.Processing,
            DownloadStatus.Queued       => StatusKind.Queued,
            DownloadStatus.Paused       => StatusKind.Paused,
            DownloadStatus.Completed    => StatusKind.Completed,
            DownloadStatus.Failed       => StatusKind.Failed,
            _                            => StatusKind.Canceled,
        };

        IsActive = it.IsActive;
        CanPause = it.Status is DownloadStatus.Downloading or DownloadStatus.Queued or DownloadStatus.Processing;
        // Failed items can resume, but Canceled ones cannot by this flag; Redownload still resumes
        // them.
        CanResume = it.Status is DownloadStatus.Paused or DownloadStatus.Failed;
        CanCancel = it.Status is not (DownloadStatus.Completed or DownloadStatus.Canceled);
        IsCompleted = it.Status == DownloadStatus.Completed;
        IsFailed = it.Status == DownloadStatus.Failed;
        ErrorText = Loc.Error(it.Error);
        // The expired-link state is shown only once the item has also failed.
        LinkExpired = it.LinkExpired && it.Status == DownloadStatus.Failed;
        // Never offered for finished or running items. A video qualifies only once it has failed;
        // any other item qualifies when some bytes are already downloaded or its link is marked
        // expired, so a paused file with 0 bytes and a valid link gets false.
        CanRefreshLink = !it.IsFinished && !it.IsActive
            && (it.Kind == DownloadKind.Video ? it.Status == DownloadStatus.Failed
                                              : it.DownloadedBytes > 0 || it.LinkExpired);
        NoteText = Loc.Error(it.Note);

        // Progress. Completed always shows full; an indeterminate video step (merge) has no number.
        long done = it.DownloadedBytes, total = it.TotalBytes;
        bool isVideo = it.Kind == DownloadKind.Video;
        // The "~" marks an estimated total and is dropped once the item completes.
        string approx = it.TotalIsEstimate && !IsCompleted ? "~" : "";
        // A fraction from 0 to 1, or -1 for unknown. For example an inactive video with 30 MB of
        // 120 MB gives 0.25, so Progress is 25 and PercentText is "25%".
        double pct;
        if (IsCompleted) pct = 1;
        else if (isVideo && it.StepCount > 0 && it.IsActive) pct = it.StageProgress;   // 0 is a value, not "unknown"
        else if (isVideo && !it.IsActive) pct = total > 0 && done > 0 ? (double)done / total : -1;
        else pct = it.Progress;

        // Only an active item spins; an inactive one with an unknown fraction shows an empty bar
        // at 0 and no percent.
        IsIndeterminate = it.IsActive && pct < 0;
        Progress = pct < 0 ? 0 : Math.Round(pct * 100, 1);           // 0.1% steps keeps big files visibly moving
        // For example pct 0.999 gives Progress 99.9 but PercentText "99%".
        PercentText = pct < 0 ? "" : $"{Math.Floor(pct * 100):0}%";  // floored: "100%" is reserved for done
        // A completed item shows the larger of total and done, which covers an estimate that came
        // out too low. A running item with a known total shows done of total, otherwise done
        // alone, otherwise nothing.
        SizeText = IsCompleted ? Loc.Ltr(Format.Bytes(Math.Max(total, done)))
            : total > 0 ? Loc.F("Item.SizeOf", Loc.Ltr(Format.Bytes(done)), Loc.Ltr(approx + Format.Bytes(total))) : done > 0 ? Loc.Ltr(Format.Bytes(done)) : "";
        SpeedText = it.IsActive && it.Speed > 0 ? Loc.Ltr(Format.Speed(it.Speed)) : "";
        EtaText = it.Status == DownloadStatus.Downloading && it.Eta is { } e ? Loc.F("Item.Left", Loc.Duration(e)) : "";
        ConnectionsText = it.Status == DownloadStatus.Downloading && it.ActiveConnections > 0
            ? Loc.Count("Item.Connections", it.ActiveConnections) : "";
        // The "step i of n" form is used only for active videos with more than one step; other
        // active items show the bare stage, and inactive ones show nothing.
        StageText = isVideo && it.IsActive && it.StepCount > 1 ? Loc.F("Item.Step", it.StepIndex, it.StepCount, Loc.Stage(it.Stage))
                  : it.IsActive ? Loc.Stage(it.Stage) : "";

        // Several branches compare raw stage strings such as "Connecting", "Reconnecting",
        // "Waiting to retry" and "Waiting for a fresh link", so a change to those texts in the
        // model silently stops the match. A reconnecting stage shows only while no connection is
        // open, and a Queued item whose schedule has passed reads plain Queued.
        StatusText = it.Status switch
        {
            DownloadStatus.Downloading => isVideo
                ? (it.Stage.Length > 0 ? Loc.Stage(it.Stage) : Loc.T("Status.Downloading"))
                : (it.Stage is "Connecting" or "Starting" ? Loc.T("Status.Connecting")
                  : it.Stage.StartsWith("Reconnecting") && it.ActiveConnections == 0 ? Loc.Stage(it.Stage)
                  : Loc.T("Status.Downloading")),
            DownloadStatus.Processing => string.IsNullOrEmpty(it.Stage) ? Loc.T("Status.Processing") : Loc.Stage(it.Stage),
            DownloadStatus.Queued => it.ScheduledAt is { } s && s > DateTimeOffset.Now
                ? (it.Stage.StartsWith("Waiting to retry") ? Loc.Stage(it.Stage) : Loc.F("Status.Scheduled", Loc.DateTimeShort(s.LocalDateTime)))
                : Loc.T("Status.Queued"),
            DownloadStatus.Paused => it.Stage == "Waiting for a fresh link" ? Loc.T("Status.WaitingForLink") : Loc.T("Status.Paused"),
            DownloadStatus.Completed => Loc.T("Status.Completed"),
            DownloadStatus.Failed => it.LinkExpired ? Loc.T("Status.LinkExpired") : Loc.T("Status.Failed"),
            DownloadStatus.Canceled => Loc.T("Status.Canceled"),
            _ => "",
        };

        DateText = Loc.Date((it.CompletedAt ?? it.CreatedAt).LocalDateTime);
        StartedText = Loc.Date(it.CreatedAt.LocalDateTime);
        Connections = it.ActiveConnections;
        Resumable = it.ResumeSupported || isVideo;   // videos resume too
        TotalBytes = it.TotalBytes;
        // Empty parts are dropped before joining, so a row without speed or ETA has no stray
        // separators.
        DetailLine = string.Join("  ·  ", new[] { SizeText, SpeedText, EtaText }.Where(s => !string.IsNullOrEmpty(s)));
        // Completed rows show size and date; others show status, speed and ETA. This relies on
        // those texts being set above.
        CompactLine = string.Join(" · ", (IsCompleted
            ? new[] { SizeText, DateText }
            : new[] { StatusText, SpeedText, EtaText }).Where(s => !string.IsNullOrEmpty(s)));

        if (it.IsActive)
        {
            SpeedSamples = it.SpeedHistory.Snapshot();
            if (!isVideo) Segments = it.LiveSegments;   // videos have no part map to show
        }
        // Completed reads status plus final size; otherwise status plus percent, or the bare
        // status when the percent is unknown.
        StatusLine = IsCompleted ? $"{StatusText} • {Loc.Ltr(Format.Bytes(Math.Max(total, done)))}"
                    : PercentText.Length > 0 ? $"{StatusText} • {PercentText}" : StatusText;
        // Size shows once there's data, so a resumed download reads "120 MB / 240 MB" right away.
        SizePairText = IsCompleted ? Format.Bytes(Math.Max(total, done))
                     : total > 0 ? Format.Bytes(done) + " / " + approx + Format.Bytes(total) : done > 0 ? Format.Bytes(done) : "";
        // Falls back to the downloaded bytes when the total is unknown.
        TotalSizeText = total > 0 ? approx + Format.Bytes(total)
                      : done > 0 ? Format.Bytes(done) : "";
        // While Downloading this is the ETA, which may be empty; other active states show nothing,
        // and inactive items show their status.
        RightText = it.Status == DownloadStatus.Downloading ? EtaText : it.IsActive ? "" : StatusText;
        FriendlyDateText = FriendlyDate((it.CompletedAt ?? it.CreatedAt).LocalDateTime);
        OnPropertyChanged(nameof(SortDate));
    }

    /// <summary>
    /// Each command passes only Id. Remove passes false where DeleteFile passes true after
    /// confirmation.
    /// </summary>
    [RelayCommand] private void Pause() => _manager.Pause(Id);
    [RelayCommand] private void Resume() => _manager.Resume(Id);
    [RelayCommand] private void Cancel() => _manager.Cancel(Id);
    [RelayCommand] private void StartNow() => _manager.StartNow(Id);
    [RelayCommand] private void Remove() => _manager.Remove(Id, false);

    [RelayCommand]
    private async Task DeleteFile()
    {
        var box = new Dialog
        {
            Title = Loc.T("Menu.DeleteFile"),
            Content = Loc.F("Item.Delete.Body", FileName),
            PrimaryButtonText = Loc.T("Common.Delete"),
            CloseButtonText = Loc.T("Common.Cancel"),
            FlowDirection = Loc.Flow,
        };
        var r = await box.ShowDialogAsync();
        // Only the primary button deletes; closing the dialog or choosing Cancel changes nothing.
        if (r == MessageBoxResult.Primary) _manager.Remove(Id, true);
    }

    [RelayCommand]
    private void OpenFile()
    {
        // A missing file gets a toast instead of a shell error.
        if (!File.Exists(FullPath)) { Notify.Toast(Loc.T("Toast.FileNotFound.Title"), Loc.T("Toast.FileNotFound.Body")); return; }
        // Shell execute opens the file with its associated application.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(FullPath) { UseShellExecute = true }); }
        catch (Exception e) { Notify.Toast(Loc.T("Toast.OpenFileFailed"), e.Message); }
    }

    [RelayCommand]
    private void OpenFolder()
    {
        try
        {
            // An existing file is opened in Explorer with /select so it is highlighted; otherwise
            // its folder opens if it exists. If neither exists, nothing happens and no toast is
            // shown.
            if (File.Exists(FullPath)) System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{FullPath}\"");
            else if (Directory is { Length: > 0 } && System.IO.Directory.Exists(Directory)) System.Diagnostics.Process.Start("explorer.exe", $"\"{Directory}\"");
        }
        catch (Exception e) { Notify.Toast(Loc.T("Toast.OpenFolderFailed"), e.Message); }
    }

    [RelayCommand]
    private void CopyUrl()
    {
        // Clipboard errors are ignored without notice.
        try { System.Windows.Clipboard.SetText(Url); } catch { }
    }

    [RelayCommand]
    private void Redownload()
    {
        // A video, or a canceled or failed download, picks up where it left off.
        if (IsVideo || Item.Status is DownloadStatus.Canceled or DownloadStatus.Failed)
        {
            // A completed video also takes this branch and resumes. A completed non-video falls
            // through to a new add request carrying URL, referrer and user agent, but not the file
            // name.
            _manager.Resume(Id);
            return;
        }
        // A finished one starts over from the add dialog with its settings.
        UiHost.Current?.ShowAddDialog(new AddRequest { Url = Item.Url, Referrer = Item.Referrer, UserAgent = Item.UserAgent });
    }

    [RelayCommand]
    private void ShowDetails() => UiHost.Current?.ShowDetails(this);

    [RelayCommand]
    private void RefreshLink()
    {
        // A null page means there is nothing to open, and the method stops without a toast.
        var page = _manager.BeginRefresh(Id);
        if (page is null) return;
        // A failure to open the page is only logged; the toast below still appears.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(page) { UseShellExecute = true }); }
        catch (Exception e) { Log.Warn($"Could not open {page}: {e.Message}"); }
        Notify.Toast(Loc.T("Toast.RefreshStarted.Title"), Loc.F("Toast.RefreshStarted.Body", FileName));
    }

    [RelayCommand]
    private async Task ReplaceLink()
    {
        var url = LinkInputWindow.Ask(Loc.T("Replace.Title"), Loc.F("Replace.Prompt", FileName));
        // Null means no URL was given, so nothing is changed.
        if (url is null) return;
        try
        {
            // Refreshed gives a success toast, DifferentFile asks whether to start over, and any
            // other result gives the invalid-link toast. An exception gives the failure toast with
            // the localized message.
            var result = await _manager.ReplaceLinkAsync(Id, url, null, null, null);
            if (result == DownloadManager.RefreshResult.Refreshed)
            {
                Notify.Toast(Loc.T("Toast.LinkRefreshed.Title"), Loc.F("Toast.LinkRefreshed.Body", FileName));
                return;
            }
            if (result == DownloadManager.RefreshResult.DifferentFile)
            {
                await AskStartOverAsync(url);
                return;
            }
            Notify.Toast(Loc.T("Replace.Invalid.Title"), Loc.T("Replace.Invalid.Body"));
        }
        catch (Exception e)
        {
            Notify.Toast(Loc.T("Replace.Failed.Title"), Loc.Error(e.Message));
        }
    }

    /// <summary>
    /// Asks before starting the new URL as a separate add request. This method does not touch the
    /// existing item.
    /// </summary>
    private async Task AskStartOverAsync(string url)
    {
        var box = new Dialog
        {
            Title = Loc.T("Replace.Different.Title"),
            Content = Loc.F("Replace.Different.Body", FileName),
            PrimaryButtonText = Loc.T("Replace.Different.StartOver"),
            CloseButtonText = Loc.T("Common.Cancel"),
            FlowDirection = Loc.Flow,
        };
        if (await box.ShowDialogAsync() != MessageBoxResult.Primary) return;
        // A different file: start it over as a new download under the same name.
        UiHost.Current?.ShowAddDialog(new AddRequest { Url = url, FileName = FileName, Referrer = Item.Referrer, UserAgent = Item.UserAgent });
    }

    /// <summary>
    /// The priority commands set a fixed level by Id; the manager decides what the level changes.
    /// </summary>
    [RelayCommand] private void PriorityHigh() => _manager.SetPriority(Id, DownloadPriority.High);
    [RelayCommand] private void PriorityNormal() => _manager.SetPriority(Id, DownloadPriority.Normal);
    [RelayCommand] private void PriorityLow() => _manager.SetPriority(Id, DownloadPriority.Low);
}
