/*
 * View model for an add-download dialog. It takes a URL, either typed or handed over in a browser
 * request, and probes it. It then shows either a plain-file view or a video quality and container
 * picker, and finally turns the choices into an AddRequest for DownloadManager.Add. The
 * constructor either shows a ready video probe or starts ProbeAsync, and URL edits reach
 * ProbeAsync through a 600 ms debounce. ProbeAsync tries an HTTP probe first (skipped for HLS/DASH
 * manifest URLs), then yt-dlp, and falls back to offering the HTTP result as a file. _probeCts
 * lets each new probe cancel the previous one, and _nameEditedByUser with _settingName separates
 * user renames from code-set names.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FluxDM.App.Services;
using FluxDM.Core;
using FluxDM.Core.Engine;
using FluxDM.Core.Ipc;
using FluxDM.Core.Models;
using FluxDM.Core.Util;
using FluxDM.Core.Video;
using Microsoft.Win32;

namespace FluxDM.App.ViewModels;

public sealed partial class AddDownloadViewModel : ObservableObject
{
    /// <summary>
    /// Extensions counted as video when deciding whether to offer conversion in file mode. They are
    /// compared case-insensitively against the extension without its dot, and mp4 is excluded
    /// separately in ShowFile.
    /// </summary>
    private static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase)
    { "ts", "vid", "webm", "mkv", "mov", "m4v", "flv", "avi", "wmv", "mpg", "mpeg", "m2ts", "mts", "3gp", "ogv", "f4v", "asf" };

    private readonly DownloadManager _manager;
    private readonly BrowserBridge _bridge;
    private readonly AddRequest _request;
    /// <summary>
    /// Token source of the probe or debounce in flight. Every new probe cancels it, so results of a
    /// superseded probe are thrown away.
    /// </summary>
    private CancellationTokenSource? _probeCts;
    /// <summary>
    /// Last video probe shown. It is cleared when the URL changes and is required by
    /// SetVideoFileName and by the video branch of Download.
    /// </summary>
    private VideoProbe? _probe;
    /// <summary>
    /// Once true, probes keep the user's basename instead of replacing the file name. A name
    /// arriving with the request also sets it.
    /// </summary>
    private bool _nameEditedByUser;
    /// <summary>
    /// True only while code assigns FileName, so OnFileNameChanged does not mistake that assignment
    /// for a user edit.
    /// </summary>
    private bool _settingName;
    /// <summary>
    /// Set when a ready probe was supplied; OnUrlChanged consults it before discarding that probe.
    /// </summary>
    private readonly bool _suppressProbe;

    /// <summary>
    /// Raised after Download has handed the request to the manager, and by Cancel.
    /// </summary>
    public event Action? CloseRequested;

    /// <summary>
    /// Chains with no probe, so the dialog probes the URL itself when it is an http(s) URL.
    /// </summary>
    public AddDownloadViewModel(DownloadManager manager, BrowserBridge bridge, AddRequest request)
        : this(manager, bridge, request, null, null, null)
    {
    }

    public AddDownloadViewModel(DownloadManager manager, BrowserBridge bridge, AddRequest request,
        VideoProbe? probe, string? optionId, string? container)
    {
        _manager = manager;
        _bridge = bridge;
        _request = request;
        // Backing fields are assigned directly so no generated change handlers run during
        // construction.
        _directory = manager.Settings.DownloadDirectory;
        _connections = manager.Settings.MaxConnectionsPerDownload;
        // The default schedule time is one hour ahead, e.g. 14:20 now gives "15:20".
        _scheduleTime = DateTime.Now.AddHours(1).ToString("HH:mm");
        _statusText = Loc.T("Add.Status.Paste");

        if (!string.IsNullOrWhiteSpace(request.FileName))
        {
            _fileName = request.FileName;
            // A name supplied by the request counts as a user edit, so later probes keep it.
            _nameEditedByUser = true;
        }
        // True when any browser-only data came with the request or a probe was supplied.
        FromBrowser = request.Referrer is not null || request.Cookies is not null
            || request.KnownSize is not null || probe is not null;
        // Set on the backing field so OnUrlChanged does not fire and start a second, debounced
        // probe.
        _url = request.Url ?? "";
        _suppressProbe = probe is not null;

        // With a supplied probe there is no network probe. The option matching optionId is
        // selected, and the container is applied only if that option offers it; otherwise the
        // defaults chosen by OnSelectedOptionChanged stay.
        if (probe is not null)
        {
            ShowVideo(probe);
            if (optionId is not null)
            {
                var o = Options.FirstOrDefault(o => o.Option.Id == optionId);
                if (o is not null) SelectedOption = o;
            }
            if (container is not null && (SelectedOption?.Option.Containers.Contains(container) ?? false))
                Container = container;
            return;
        }
        // The task is discarded; ProbeAsync reports failures through Mode and StatusText.
        if (UrlValidator.IsHttpUrl(_url)) _ = ProbeAsync();
    }

    public ObservableCollection<VideoOptionViewModel> Options { get; } = new();
    public IReadOnlyList<string> Priorities { get; } = new[] { "High", "Normal", "Low" };
    public bool FromBrowser { get; }

    public int PriorityIndex
    {
        // Maps Priority to its index; unknown text gives -1, which clamps to 0. The cast holds
        // because Priorities is a string array.
        get => Math.Max(0, Array.IndexOf((string[])Priorities, Priority));
        // Out-of-range indexes are ignored.
        set { if (value >= 0 && value < Priorities.Count) Priority = Priorities[value]; }
    }

    // --- header ---
    [ObservableProperty] private string _url;
    [ObservableProperty] private AddMode _mode;
    [ObservableProperty] private string _statusText;

    // --- file ---
    [ObservableProperty] private bool _isConvertibleVideo;
    [ObservableProperty] private bool _convertToMp4 = true;
    [ObservableProperty] private string _convertHint = "";

    [ObservableProperty] private string _fileName = "";
    [ObservableProperty] private string _sizeText = "";
    [ObservableProperty] private string _typeText = "";
    [ObservableProperty] private string _category = "Other";
    [ObservableProperty] private string? _originalFormat;
    [ObservableProperty] private bool _canOriginal;
    /// <summary>
    /// True only when a non-standard container exists and is the current choice.
    /// </summary>
    public bool IsOriginalSelected => OriginalFormat != null && Container == OriginalFormat;
    public string OriginalLabel => OriginalFormat != null ? Loc.F("Add.OriginalFormat", OriginalFormat.ToUpperInvariant()) : "";
    [ObservableProperty] private bool _resumable;

    // --- options ---
    [ObservableProperty] private string _directory;
    [ObservableProperty] private double _connections;
    [ObservableProperty] private int _startMode;
    [ObservableProperty] private string _scheduleTime;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PriorityIndex))]
    private string _priority = "Normal";
    [ObservableProperty] private bool _hasDuplicate;
    [ObservableProperty] private string _duplicateText = "";

    // --- video ---
    [ObservableProperty] private string _videoTitle = "";
    [ObservableProperty] private string _videoSubtitle = "";
    [ObservableProperty] private string? _thumbnailUrl;
    [ObservableProperty] private VideoOptionViewModel? _selectedOption;
    [ObservableProperty] private string _container = "mp4";
    /// <summary>
    /// Which standard containers the selected option offers; refreshed in OnSelectedOptionChanged.
    /// </summary>
    [ObservableProperty] private bool _canMp4, _canTs, _canM4a, _canMp3;

    [ObservableProperty] private bool _showOptions;
    [ObservableProperty] private bool _canDownload;

    [RelayCommand] private void SetOriginal() { if (OriginalFormat != null) Container = OriginalFormat; }

    partial void OnUrlChanged(string value)
    {
        // The supplied probe is kept only while it still exists and the new value equals the
        // request's URL. Any other change drops it, disables Download and schedules a reprobe.
        if (_suppressProbe && _probe is not null && value == _request.Url) return;
        _probe = null;
        CanDownload = false;
        _ = DebouncedProbeAsync();
    }

    partial void OnConvertToMp4Changed(bool value) => UpdateConvertHint();
    /// <summary>
    /// In video mode, rebuilds FileName as basename plus "." plus Container. The basename is the
    /// user's when edited, else derived from the title, e.g. user name "clip.mp4" with container
    /// switched to m4a gives "clip.m4a".
    /// </summary>
    private void SetVideoFileName()
    {
        if (Mode != AddMode.Video || _probe is null) return;
        var basename = _nameEditedByUser && !string.IsNullOrWhiteSpace(FileName)
            ? Path.GetFileNameWithoutExtension(FileName)
            : FileNameHelper.FromTitle(_probe.Title);
        _settingName = true;
        FileName = basename + "." + Container;
        _settingName = false;
    }

    private void UpdateConvertHint()
    {
        // The hint appears only in file mode for convertible videos.
        if (Mode != AddMode.File || !IsConvertibleVideo) { ConvertHint = ""; return; }
        // e.g. FileName "movie.mkv" produces a hint naming "movie.mp4".
        ConvertHint = ConvertToMp4
            ? Loc.F("Add.Convert.Hint", Path.GetFileNameWithoutExtension(FileName) + ".mp4")
            : Loc.T("Add.Convert.KeepHint");
    }

    partial void OnOriginalFormatChanged(string? value)
    {
        OnPropertyChanged(nameof(OriginalLabel));
        OnPropertyChanged(nameof(IsOriginalSelected));
    }

    partial void OnFileNameChanged(string value)
    {
        if (!_settingName) _nameEditedByUser = true;
        UpdateConvertHint();
    }

    /// <summary>
    /// A null option is treated as offering no containers. OriginalFormat is the first container
    /// outside mp4/ts/m4a/mp3, e.g. ["webm","mp4"] gives "webm".
    /// </summary>
    partial void OnSelectedOptionChanged(VideoOptionViewModel? value)
    {
        var available = value?.Option.Containers ?? new List<string>();
        CanMp4 = available.Contains("mp4");
        CanTs = available.Contains("ts");
        CanM4a = available.Contains("m4a");
        CanMp3 = available.Contains("mp3");
        OriginalFormat = available.FirstOrDefault(x => x != "mp4" && x != "ts" && x != "m4a" && x != "mp3");
        CanOriginal = OriginalFormat != null;

        // Keeps the current container if it is offered. Otherwise it uses the settings default if
        // offered, then the first offered one, then "mp4", which is the result when the option is
        // null.
        if (!available.Contains(Container))
            Container = available.Contains(_manager.Settings.DefaultVideoContainer)
                ? _manager.Settings.DefaultVideoContainer
                : (available.FirstOrDefault() ?? "mp4");
        CanDownload = value is not null;
        SetVideoFileName();
    }

    partial void OnContainerChanged(string value)
    {
        SetVideoFileName();
        OnPropertyChanged(nameof(IsOriginalSelected));
    }

    /// <summary>
    /// A newer call cancels this delay, so only the last edit within 600 ms reaches ProbeAsync,
    /// which then replaces _probeCts again.
    /// </summary>
    private async Task DebouncedProbeAsync()
    {
        _probeCts?.Cancel();
        var cts = _probeCts = new CancellationTokenSource();
        try { await Task.Delay(600, cts.Token); }
        catch (OperationCanceledException) { return; }
        await ProbeAsync();
    }

    private async Task ProbeAsync()
    {
        // Cancels any earlier probe or pending debounce before starting.
        _probeCts?.Cancel();
        var cts = _probeCts = new CancellationTokenSource();
        var ct = cts.Token;

        var url = Url?.Trim() ?? "";
        // Earlier results are cleared before validation so stale options never stay visible.
        Options.Clear();
        SelectedOption = null;
        HasDuplicate = false;

        if (!UrlValidator.IsHttpUrl(url))
        {
            // An empty URL returns to the paste prompt, while a non-empty invalid one is an error.
            Mode = string.IsNullOrWhiteSpace(url) ? AddMode.Probing : AddMode.Error;
            StatusText = string.IsNullOrWhiteSpace(url) ? Loc.T("Add.Status.Paste") : Loc.T("Replace.Invalid.Body");
            return;
        }

        // The duplicate warning appears only when the setting asks for it, and it does not stop
        // probing.
        var dup = _manager.FindDuplicate(url, null);
        if (dup is not null && _manager.Settings.AskBeforeDuplicate)
        {
            HasDuplicate = true;
            DuplicateText = dup.Status == DownloadStatus.Completed
            ? Loc.F("Add.Duplicate.Done", dup.FileName)
            : Loc.F("Add.Duplicate.InList", Loc.IsArabic ? Loc.T("Status." + dup.Status.ToString()) : dup.Status.ToString().ToLowerInvariant());
        }

        Mode = AddMode.Probing;
        StatusText = Loc.T("Add.Status.Checking");

        try
        {
            ProbeResult? http = null;
            // Manifest-looking URLs skip the HTTP probe and go straight to yt-dlp.
            var looksLikeManifest = url.Contains(".m3u8", StringComparison.OrdinalIgnoreCase)
                                 || url.Contains(".mpd", StringComparison.OrdinalIgnoreCase);
            if (!looksLikeManifest)
            {
                try
                {
                    var item = new DownloadItem { Url = url, Referrer = _request.Referrer, UserAgent = _request.UserAgent,
                        ProtectedCookies = SecretProtector.Protect(_request.Cookies) };
                    http = await HttpProber.ProbeAsync(_manager.Http, item, ct);
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    // A failed HTTP probe leaves http null and moves on to the video probe.
                    // Cancellation is not caught here because of the filter.
                    Log.Info("HTTP probe failed for dialog: " + ex.Message);
                }
            }
            // Stops here if a newer probe began during the HTTP request.
            ct.ThrowIfCancellationRequested();

            var mime = http?.MimeType;
            var manifestHint = mime is not null && (mime.Contains("mpegurl") || mime.Contains("dash+xml"));
            // Only a response that is not a web page and carries no manifest hint counts as a
            // direct file.
            var definitelyAFile = http is not null && !http.IsWebPage && !manifestHint && !looksLikeManifest;
            if (definitelyAFile)
            {
                ShowFile(http!);
                return;
            }

            StatusText = Loc.T("Add.Status.LookingForVideos");
            try
            {
                var ytRequest = new YtDlpRequest { Url = url, Referrer = _request.Referrer, UserAgent = _request.UserAgent };
                var probe = await YtDlp.ProbeAsync(ytRequest, _manager.Settings.PreferH264, ct);
                ct.ThrowIfCancellationRequested();
                // Any options switch to video mode. With no options, a DRM flag raises an error;
                // otherwise control falls through.
                if (probe.Options.Count > 0) { ShowVideo(probe); return; }
                if (probe.HasDrm) throw new InvalidOperationException("This video is protected by DRM and cannot be downloaded.");
            }
            catch (Exception ex) when (!ct.IsCancellationRequested && http is not null)
            {
                // Because of the filter, yt-dlp errors, the DRM one included, are swallowed only
                // when an HTTP result exists to fall back on. Otherwise the outer catch shows the
                // message.
                Log.Info("Video probe failed, offering the page as a file: " + ex.Message);
            }

            // e.g. a web page with no detectable videos is offered as a file download.
            if (http is not null) { ShowFile(http); return; }
            Mode = AddMode.Error;
            StatusText = Loc.T("Add.Status.Unreachable");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // A cancelled probe leaves the UI to the newer one.
            if (ct.IsCancellationRequested) return;
            Mode = AddMode.Error;
            StatusText = Loc.Error(ex.Message);
        }
    }

    private void ShowFile(ProbeResult r)
    {
        Mode = AddMode.File;
        if (!_nameEditedByUser)
        {
            _settingName = true;
            FileName = r.FileName;
            _settingName = false;
        }
        // The server size is preferred, then the size the browser reported, with -1 meaning
        // unknown. e.g. r.Size 0 and KnownSize 5000 give 5000.
        var size = r.Size > 0 ? r.Size : _request.KnownSize ?? -1;
        SizeText = size >= 0 ? Loc.Ltr(Format.Bytes(size)) : Loc.T("Add.UnknownSize");
        Resumable = r.ResumeSupported;
        Category = FileNameHelper.CategoryFor(FileName);
        var ext = Path.GetExtension(FileName).TrimStart('.');
        TypeText = ext.Length > 0 ? Loc.F("Add.TypeFile", ext.ToUpperInvariant()) : (r.MimeType ?? Loc.T("Add.File"));
        StatusText = r.ResumeSupported ? Loc.T("Add.Status.Resumable") : Loc.T("Add.Status.NotResumable");
        // mp4 is never offered for conversion. Otherwise a known video extension qualifies, or a
        // video/ MIME type taken from the probe or, failing that, the request.
        IsConvertibleVideo = !ext.Equals("mp4", StringComparison.OrdinalIgnoreCase)
            && (VideoExtensions.Contains(ext) ||
                (r.MimeType ?? _request.MimeType)?.StartsWith("video/", StringComparison.OrdinalIgnoreCase) == true);
        // Conversion is re-enabled on each file result.
        ConvertToMp4 = true;
        UpdateConvertHint();
        CanDownload = true;
    }

    private void ShowVideo(VideoProbe p)
    {
        _probe = p;
        Mode = AddMode.Video;
        VideoTitle = p.Title;
        ThumbnailUrl = p.Thumbnail;
        // Empty parts are skipped. e.g. Duration 3725 formats as "1:02:05" and 95 as "1:35",
        // giving "Extractor · 1:02:05" when there is no uploader.
        VideoSubtitle = string.Join(" · ", new[]
        {
            p.Extractor,
            p.Duration is { } d ? TimeSpan.FromSeconds(d).ToString(d >= 3600 ? @"h\:mm\:ss" : @"m\:ss") : null,
            p.Uploader,
        }.Where(s => !string.IsNullOrWhiteSpace(s)));

        foreach (var o in p.Options) Options.Add(new VideoOptionViewModel(o));

        var preferred = _manager.Settings.DefaultVideoQuality;
        // Picks the non-audio option whose label matches the preferred quality, unless the
        // preference is "best"; otherwise the first option.
        SelectedOption = Options.FirstOrDefault(o => !o.AudioOnly && preferred != "best" && o.Label == preferred)
                         ?? Options.FirstOrDefault();
        StatusText = Loc.Count("Add.Qualities", Options.Count(o => !o.AudioOnly));
    }

    [RelayCommand]
    private void BrowseFolder()
    {
        // A save dialog serves as a folder picker that also allows renaming; it neither prompts
        // about overwriting nor adds an extension.
        var start = string.IsNullOrWhiteSpace(FileName) ? "download" : FileName;
        var dialog = new SaveFileDialog
        {
            Title = Loc.T("Add.SaveTo"),
            FileName = start,
            Filter = Loc.T("Add.AllFiles") + " (*.*)|*.*",
            OverwritePrompt = false,
            AddExtension = false,
            CheckPathExists = true,
            ValidateNames = true,
        };
        if (System.IO.Directory.Exists(Directory)) dialog.InitialDirectory = Directory;
        if (dialog.ShowDialog() != true) return;
        // The folder comes from the chosen path. The name is replaced only when it differs, which
        // marks it as user-edited.
        Directory = Path.GetDirectoryName(dialog.FileName) ?? Directory;
        var chosen = Path.GetFileName(dialog.FileName);
        if (!string.IsNullOrWhiteSpace(chosen) && chosen != FileName) FileName = chosen;
    }

    [RelayCommand] private void SetContainer(string c) => Container = c;
    [RelayCommand] private void ToggleOptions() => ShowOptions = !ShowOptions;

    [RelayCommand]
    private void Download()
    {
        if (!CanDownload) return;
        try
        {
            AddRequest req;
            if (Mode == AddMode.Video && _probe is not null && SelectedOption is not null)
            {
                // For video downloads an edited name keeps its sanitized basename. The extension
                // is the container when req.Video is set, else the request's own extension,
                // falling back to the container.
                req = BrowserBridge.BuildRequest(_probe, SelectedOption.Option, Container, Url,
                    _request.Referrer, _request.UserAgent, _request.NetscapeCookies);
                if (_nameEditedByUser && !string.IsNullOrWhiteSpace(FileName))
                {
                    var basename = Path.GetFileNameWithoutExtension(FileNameHelper.Sanitize(FileName));
                    var ext = req.Video is not null
                        ? "." + Container
                        : (Path.GetExtension(req.FileName ?? "") is { Length: > 0 } e ? e : "." + Container);
                    req.FileName = basename + ext;
                }
            }
            else
            {
                req = new AddRequest
                {
                    Url = Url.Trim(),
                    FileName = string.IsNullOrWhiteSpace(FileName) ? null : FileName,
                    Referrer = _request.Referrer,
                    UserAgent = _request.UserAgent,
                    Cookies = _request.Cookies,
                    KnownSize = _request.KnownSize,
                    MimeType = _request.MimeType,
                    ConvertTo = IsConvertibleVideo && ConvertToMp4 ? "mp4" : null,
                };
            }
            // An invalid directory is sent as null.
            req.Directory = FileNameHelper.IsValidDirectory(Directory) ? Directory : null;
            // Sends 0 when the slider equals the global setting, e.g. 8 with setting 8 gives 0,
            // and 4 gives 4. The double is truncated.
            req.MaxConnections = (int)Connections == _manager.Settings.MaxConnectionsPerDownload ? 0 : (int)Connections;
            // Unrecognised text maps to Normal.
            req.Priority = Priority switch { "High" => DownloadPriority.High, "Low" => DownloadPriority.Low, _ => DownloadPriority.Normal };
            // StartMode 0 starts immediately and 2 schedules; any other value neither starts nor
            // schedules.
            req.StartNow = StartMode == 0;
            if (StartMode == 2 && TimeSpan.TryParse(ScheduleTime, out var at))
            {
                // The time is taken for today and rolls to tomorrow if already past, e.g. at 22:00
                // "21:30" means tomorrow 21:30. An unparsable time leaves ScheduledAt unset.
                var when = DateTime.Today + at;
                if (when < DateTime.Now) when = when.AddDays(1);
                req.ScheduledAt = new DateTimeOffset(when);
            }

            var item = _manager.Add(req);
            // Reached only after Add succeeds. On an exception the dialog stays open and shows the
            // error.
            CloseRequested?.Invoke();
            if (StartMode == 2)
                Notify.Toast(Loc.T("Add.Scheduled.Title"),
                    Loc.F("Add.Scheduled.Body", item.FileName, Loc.Time(item.ScheduledAt)));
        }
        catch (Exception ex)
        {
            Mode = AddMode.Error;
            StatusText = Loc.Error(ex.Message);
        }
    }

    [RelayCommand] private void Cancel() => CloseRequested?.Invoke();
}
