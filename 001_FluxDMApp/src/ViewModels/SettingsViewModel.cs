/*
 * Edits the application settings through a view model: the constructor copies the manager's
 * current AppSettings into observable properties, and every later user edit raises
 * PropertyChanged, which OnAnyChanged turns into a full rebuild, apply and save. Build clones the
 * live settings, converts the UI values back (clamping sliders, turning KB into bytes, cleaning
 * the extension list) and returns a new object, so the live instance is replaced rather than
 * changed in place. RefreshEnvironmentAsync probes installed tools and browser registration and
 * keeps the raw results, and ApplyEnvironmentTexts turns them into localized text again on each
 * language change. The remaining commands open folders, browser pages or files, and a failure only
 * swallows the error or shows a toast.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FluxDM.App.Services;
using FluxDM.Core;
using FluxDM.Core.Models;
using FluxDM.Core.Video;

namespace FluxDM.App.ViewModels;

/// <summary>
/// Settings page bound straight to the live <see cref="AppSettings"/>: change a toggle and it is
/// applied and saved immediately.
/// </summary>
public sealed partial class SettingsViewModel : ObservableObject
{
    private readonly DownloadManager _manager;
    /// <summary>
    /// Set only while Load copies values in, so OnAnyChanged ignores those assignments instead of
    /// saving once per property.
    /// </summary>
    private bool _loading;

    /// <summary>
    /// Build parses the selected string with Enum.TryParse, which is case-sensitive, so an entry
    /// that does not match an AppTheme name exactly is saved as System.
    /// </summary>
    public IReadOnlyList<string> Themes { get; } = new[] { "System", "Light", "Dark" };
    public IReadOnlyList<string> Containers { get; } = new[] { "mp4", "ts" };

    [ObservableProperty] private string _downloadDirectory = "";
    [ObservableProperty] private bool _sortIntoCategoryFolders;
    [ObservableProperty] private bool _startWithWindows;
    [ObservableProperty] private bool _closeToTray;
    /// <summary>
    /// ThemeIndex is computed from Theme, so the index-based selector is told to refresh whenever
    /// Theme changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ThemeIndex))] private string _theme = "System";
    /// <summary>
    /// The numeric settings are doubles so sliders can bind to them directly; Build clamps them and
    /// truncates them to int.
    /// </summary>
    [ObservableProperty] private double _maxConcurrentDownloads;
    [ObservableProperty] private double _maxConnectionsPerDownload;
    [ObservableProperty] private double _speedLimitKb;
    [ObservableProperty] private bool _speedLimitEnabled;
    [ObservableProperty] private double _maxRetries;
    [ObservableProperty] private bool _autoResumeOnStartup;
    [ObservableProperty] private bool _autoRetryFailed;
    [ObservableProperty] private bool _askBeforeDuplicate;

    [ObservableProperty] private string _defaultVideoContainer = "mp4";
    [ObservableProperty] private bool _preferH264;
    [ObservableProperty] private bool _useHardwareAcceleration;

    [ObservableProperty] private bool _interceptBrowserDownloads;
    /// <summary>
    /// Loaded for display, but Build ignores this property and writes the stored flag from
    /// BrowserSaveMode instead.
    /// </summary>
    [ObservableProperty] private bool _showDialogForBrowserDownloads;

    /// <summary>How browser downloads are saved (maps onto <see cref="ShowDialogForBrowserDownloads"/>):
    /// 0 = ask every time, 1 = save directly without asking.</summary>
    [ObservableProperty] private int _browserSaveMode;
    // 0 = follow Windows, 1 = English, 2 = العربية
    [ObservableProperty] private int _languageIndex;
    [ObservableProperty] private bool _autoCheckUpdates;
    [ObservableProperty] private bool _isCheckingAppUpdate;
    /// <summary>Show the floating video button while browsing.</summary>
    [ObservableProperty] private bool _showVideoButton;
    /// <summary>Minimum file size, in KB, before a browser download is intercepted.</summary>
    [ObservableProperty] private double _minInterceptSizeKb;
    /// <summary>Comma/space separated list of file extensions intercepted by the browser.</summary>
    [ObservableProperty] private string _interceptExtensions = "";
    /// <summary>Show a desktop notification when a download finishes.</summary>
    [ObservableProperty] private bool _showCompletionNotification;
    /// <summary>Watch the clipboard for media links and offer to download them.</summary>
    [ObservableProperty] private bool _monitorClipboard;
    /// <summary>Show the floating progress widget.</summary>
    [ObservableProperty] private bool _showFloatingWidget;

    // --- integration / environment ---
    [ObservableProperty] private bool _chromeRegistered;
    [ObservableProperty] private bool _braveRegistered;
    [ObservableProperty] private bool _chromeInstalled;
    [ObservableProperty] private bool _braveInstalled;
    [ObservableProperty] private string _appUpdateStatus = "";

    public string ExtensionFolder => AppPaths.ExtensionDir;
    /// <summary>Chrome Web Store id of the companion extension.</summary>
    public string ExtensionId => AppInfo.ExtensionId;

    public string AppVersion => AppInfo.Version;
    public string DataFolder => AppPaths.DataDir;

    [ObservableProperty] private string _ytDlpVersion = "…";
    [ObservableProperty] private string _ffmpegVersion = "…";
    [ObservableProperty] private string _denoStatus = "…";
    [ObservableProperty] private string _hardwareEncoder = "…";
    [ObservableProperty] private string _updateStatus = "";
    [ObservableProperty] private bool _isUpdating;

    public SettingsViewModel(DownloadManager manager)
    {
        _manager = manager;
        Load(manager.Settings);
        // Subscribed after Load, so the initial copy never triggers a save even without the
        // _loading guard.
        PropertyChanged += OnAnyChanged;
        // Re-stamps the probe texts in the new language without probing again.
        Loc.LanguageChanged += ApplyEnvironmentTexts;
    }

    public int ThemeIndex
    {
        // A Theme not found in Themes gives IndexOf -1, which Math.Max turns into 0 (System).
        get => Math.Max(0, Array.IndexOf(Themes as string[] ?? Themes.ToArray(), Theme));
        // Out-of-range indexes, such as -1 from a cleared selection, are ignored rather than
        // changing the theme.
        set { if (value >= 0 && value < Themes.Count) Theme = Themes[value]; }
    }

    public string Tagline => Brand.Tagline(Loc.IsArabic);
    public string Description => Brand.Description(Loc.IsArabic);
    public string Publisher => "Norneria Studio";

    [RelayCommand]
    private async Task CheckForAppUpdates()
    {
        // Does nothing when the running application exposes no update service.
        if (System.Windows.Application.Current is not App app || app.Updates is not { } svc) return;
        IsCheckingAppUpdate = true;
        void Status(string s) => AppUpdateStatus = s;
        // The handler is removed in finally, so repeated checks never stack duplicate handlers,
        // and the status text stops following the service once the check ends, even if it throws.
        svc.StatusChanged += Status;
        try { await svc.CheckAsync(manual: true); }
        finally { svc.StatusChanged -= Status; IsCheckingAppUpdate = false; }
    }

    [RelayCommand]
    private void OpenWebsite()
    {
        try
        {
            Process.Start(new ProcessStartInfo("https://pribetix.com") { UseShellExecute = true });
        }
        catch { }
    }

    private void Load(AppSettings s)
    {
        // Load is a full overwrite; any property not listed here keeps its field initializer.
        _loading = true;
        DownloadDirectory = s.DownloadDirectory;
        SortIntoCategoryFolders = s.SortIntoCategoryFolders;
        StartWithWindows = s.StartWithWindows;
        CloseToTray = s.CloseToTray;
        Theme = s.Theme.ToString();
        MaxConcurrentDownloads = s.MaxConcurrentDownloads;
        MaxConnectionsPerDownload = s.MaxConnectionsPerDownload;
        SpeedLimitEnabled = s.GlobalSpeedLimit > 0;
        // A stored limit of 0 means unlimited, so the toggle is off and the slider shows 2048 KB
        // as a starting value; a stored 524288 gives enabled and 512.
        SpeedLimitKb = s.GlobalSpeedLimit > 0 ? s.GlobalSpeedLimit / 1024.0 : 2048;
        MaxRetries = s.MaxRetries;
        AutoResumeOnStartup = s.AutoResumeOnStartup;
        AutoRetryFailed = s.AutoRetryFailed;
        AskBeforeDuplicate = s.AskBeforeDuplicate;
        DefaultVideoContainer = s.DefaultVideoContainer;
        PreferH264 = s.PreferH264;
        UseHardwareAcceleration = s.UseHardwareAcceleration;
        InterceptBrowserDownloads = s.InterceptBrowserDownloads;
        ShowDialogForBrowserDownloads = s.ShowDialogForBrowserDownloads;
        BrowserSaveMode = s.ShowDialogForBrowserDownloads ? 0 : 1;
        // Any stored code other than "en" or "ar", such as "fr", shows as 0 and is written back as
        // "system" on the next save.
        LanguageIndex = s.Language switch { "en" => 1, "ar" => 2, _ => 0 };
        AutoCheckUpdates = s.AutoCheckUpdates;
        ShowVideoButton = s.ShowVideoButton;
        MinInterceptSizeKb = s.MinInterceptSizeBytes / 1024.0;
        InterceptExtensions = string.Join(" ", s.InterceptExtensions);
        ShowCompletionNotification = s.ShowCompletionNotification;
        MonitorClipboard = s.MonitorClipboard;
        ShowFloatingWidget = s.ShowFloatingWidget;
        _loading = false;
    }

    private AppSettings Build()
    {
        // Cloning keeps every AppSettings field this page does not edit, and leaves the manager's
        // instance untouched until ApplySettings.
        var s = _manager.Settings.Clone();
        s.DownloadDirectory = DownloadDirectory;
        s.SortIntoCategoryFolders = SortIntoCategoryFolders;
        s.StartWithWindows = StartWithWindows;
        s.CloseToTray = CloseToTray;
        s.Theme = Enum.TryParse<AppTheme>(Theme, out var t) ? t : AppTheme.System;
        // The cast truncates after clamping: 25.7 becomes 20 and 3.9 becomes 3.
        s.MaxConcurrentDownloads = (int)Math.Clamp(MaxConcurrentDownloads, 1, 20);
        s.MaxConnectionsPerDownload = (int)Math.Clamp(MaxConnectionsPerDownload, 1, 32);
        // A limit is stored only when enabled, with a floor of 16 KB: 8 KB becomes 16 × 1024 =
        // 16384, and disabled stores 0.
        s.GlobalSpeedLimit = SpeedLimitEnabled ? (long)(Math.Max(16, SpeedLimitKb) * 1024) : 0;
        s.MaxRetries = (int)Math.Clamp(MaxRetries, 0, 100);
        s.AutoResumeOnStartup = AutoResumeOnStartup;
        s.AutoRetryFailed = AutoRetryFailed;
        s.AskBeforeDuplicate = AskBeforeDuplicate;
        s.DefaultVideoContainer = DefaultVideoContainer;
        s.PreferH264 = PreferH264;
        s.UseHardwareAcceleration = UseHardwareAcceleration;
        s.InterceptBrowserDownloads = InterceptBrowserDownloads;
        s.ShowDialogForBrowserDownloads = BrowserSaveMode == 0;
        s.Language = LanguageIndex switch { 1 => "en", 2 => "ar", _ => "system" };
        s.AutoCheckUpdates = AutoCheckUpdates;
        s.ShowVideoButton = ShowVideoButton;
        // A negative or cleared size becomes 0 rather than a negative byte count.
        s.MinInterceptSizeBytes = (long)Math.Max(0, MinInterceptSizeKb * 1024);
        // Splits on spaces, commas, semicolons and line breaks, drops leading dots and lowercases:
        // ".MP4, mkv;;mp3 mp3 file-name" yields mp4, mkv, mp3, and "file-name" is dropped because
        // '-' is not a letter or digit.
        var ext = InterceptExtensions
            .Split(new[] { ' ', ',', ';', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(e => e.Trim().TrimStart('.').ToLowerInvariant())
            .Where(e => e.Length is > 0 and <= 10 && e.All(char.IsLetterOrDigit))
            .Distinct().ToList();
        // If nothing survives the filter, the defaults are saved instead of an empty list.
        s.InterceptExtensions = ext.Count > 0 ? ext : AppSettings.DefaultInterceptExtensions();
        s.ShowCompletionNotification = ShowCompletionNotification;
        s.MonitorClipboard = MonitorClipboard;
        s.ShowFloatingWidget = ShowFloatingWidget;
        return s;
    }

    private void OnAnyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A single change rebuilds and saves the whole settings object, so every persisted
        // property goes through here.
        if (_loading) return;
        // These are status echoes / probe results / computed shims, not settings the user
        // changes — saving here would be a no-op write.
        if (e.PropertyName is nameof(YtDlpVersion) or nameof(UpdateStatus) or nameof(FfmpegVersion)
            or nameof(DenoStatus) or nameof(IsUpdating) or nameof(ThemeIndex) or nameof(HardwareEncoder)
            or nameof(BraveRegistered) or nameof(ChromeInstalled) or nameof(AppUpdateStatus)
            or nameof(ChromeRegistered) or nameof(BraveInstalled) or nameof(IsCheckingAppUpdate)
            or nameof(ShowDialogForBrowserDownloads)   // derived from BrowserSaveMode
            or nameof(Tagline) or nameof(Description)) return;

        // Captured before ApplySettings replaces it, so the comparisons below see the old values.
        var before = _manager.Settings;
        var next = Build();
        _manager.ApplySettings(next);
        // Applied to the manager first, then persisted, so the running downloads take the new
        // values even if saving fails later.
        SettingsStore.Save(next);

        // Theme, language and startup registration are reapplied only when their value really
        // changed, not on every edit.
        if (before.Theme != next.Theme) ThemeService.Apply(next.Theme);
        if (before.Language != next.Language)
        {
            Loc.Apply(next.Language);
            // Tagline/Description read Loc.IsArabic live, so refresh them.
            OnPropertyChanged(nameof(Tagline));
            OnPropertyChanged(nameof(Description));
        }
        if (before.StartWithWindows != next.StartWithWindows) StartupRegistrar.Apply(next.StartWithWindows);
        // The UI host is optional; when none is set, only the manager and the stored file are
        // updated.
        UiHost.Current?.OnSettingsChanged(next);
    }

    public async Task RefreshEnvironmentAsync()
    {
        // A browser counts as installed when its executable path was found.
        ChromeInstalled = Browsers.ChromePath is not null;
        BraveInstalled = Browsers.BravePath is not null;
        ChromeRegistered = NativeHostRegistrar.IsRegisteredFor("Chrome");
        BraveRegistered = NativeHostRegistrar.IsRegisteredFor("Brave");

        // Stash the raw results, then stamp them out immediately and again whenever the language changes
        // (the LanguageChanged subscription in the ctor) — recomputing here keeps us language-neutral
        // and means the live case (user switches language while this page is already open) updates too,
        // not just the re-navigate-from-scratch path.
        _ytDlpRaw = await YtDlp.GetVersionAsync();
        _ffmpegRaw = await Ffmpeg.GetVersionAsync();
        _denoInstalled = File.Exists(AppPaths.DenoPath);
        _encoderRaw = await Ffmpeg.DetectHardwareEncoderAsync(CancellationToken.None);
        // Enables ApplyEnvironmentTexts; before this point a language switch leaves the
        // placeholders alone.
        _environmentKnown = true;
        ApplyEnvironmentTexts();
    }

    private void ApplyEnvironmentTexts()
    {
        // Without this guard, a language change before the first probe would show "not found" for
        // tools that were never checked.
        if (!_environmentKnown) return;
        YtDlpVersion = _ytDlpRaw ?? Loc.T("Settings.NotFound");
        FfmpegVersion = _ffmpegRaw ?? Loc.T("Settings.NotFound");
        DenoStatus = _denoInstalled ? Loc.T("Settings.Deno.Installed") : Loc.T("Settings.Deno.NotInstalled");
        // Only the three known encoder ids get display names; null or any other id shows the
        // localized "none" text.
        HardwareEncoder = _encoderRaw switch
        {
            "h264_nvenc" => "NVIDIA NVENC",
            "h264_qsv" => "Intel Quick Sync",
            "h264_amf" => "AMD AMF",
            _ => Loc.T("Settings.Hardware.None"),
        };
    }

    // Raw (language-neutral) results stashed by RefreshEnvironmentAsync so ApplyEnvironmentTexts can
    // re-localise "not found" without a fresh probe.
    private bool _environmentKnown;
    private string? _ytDlpRaw;
    private string? _ffmpegRaw;
    private string? _encoderRaw;
    private bool _denoInstalled;

    [RelayCommand]
    private void BrowseFolder()
    {
        // Opens at the current download folder; cancelling leaves DownloadDirectory unchanged and
        // so triggers no save.
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = Loc.T("Settings.Folder.Choose"), InitialDirectory = DownloadDirectory };
        if (dlg.ShowDialog() == true) DownloadDirectory = dlg.FolderName;
    }

    [RelayCommand]
    private void OpenExtensionFolder()
    {
        // The path is quoted so a folder with spaces is passed to Explorer as one argument.
        try { Process.Start("explorer.exe", $"\"{ExtensionFolder}\""); }
        catch { }
    }

    [RelayCommand]
    private void CopyExtensionFolder()
    {
        try
        {
            System.Windows.Clipboard.SetText(ExtensionFolder);
            // The toast runs only if setting the clipboard did not throw; otherwise both are
            // silently skipped.
            Notify.Toast(Loc.T("Toast.Copied.Title"), Loc.T("Toast.Copied.Body"));
        }
        catch { }
    }

    [RelayCommand]
    private void OpenBrowserExtensions(string browser)
    {
        // Any browser name other than "Brave" is treated as the default browser.
        var exe = browser == "Brave" ? Browsers.BravePath : Browsers.ChromePath;
        if (exe is null)
        {
            Notify.Toast(Loc.F("Toast.BrowserMissing.Title", browser), Loc.F("Toast.BrowserMissing.Body", browser));
            return;
        }
        try
        {
            // ArgumentList passes the extensions page URL as one argument without going through
            // the shell.
            var psi = new ProcessStartInfo(exe) { UseShellExecute = false };
            psi.ArgumentList.Add(browser == "Brave" ? "brave://extensions/" : "chrome://extensions/");
            Process.Start(psi);
        }
        catch (Exception ex) { Notify.Toast(Loc.T("Toast.BrowserOpenFailed"), ex.Message); }
    }

    /// <summary>Rewrite the native-messaging registration, in case the user moved the app folder.</summary>
    [RelayCommand]
    private async Task RepairIntegration()
    {
        // Forces the registration to be rewritten, then probes again so the registered flags
        // reflect what is now stored.
        NativeHostRegistrar.EnsureRegistered(force: true);
        await RefreshEnvironmentAsync();
        // Reports success if at least one browser is registered, even if the other is not.
        Notify.Toast(Loc.T("Settings.Browser"), ChromeRegistered || BraveRegistered
            ? Loc.T("Toast.Integration.Ok")
            : Loc.T("Toast.Integration.Failed"));
    }

    [RelayCommand]
    private async Task UpdateYtDlp()
    {
        IsUpdating = true;
        UpdateStatus = Loc.T("Update.Checking");
        try
        {
            // The status shows whatever text the update call returns; an exception shows the
            // localized failure text instead.
            UpdateStatus = await YtDlp.UpdateAsync();
            // If the version query returns null, the previous version is kept; the stash follows so a
            // language switch shows the new one.
            _ytDlpRaw = await YtDlp.GetVersionAsync() ?? _ytDlpRaw;
            // If both the new query and the stash are null, the text already shown stays as it is.
            YtDlpVersion = _ytDlpRaw ?? YtDlpVersion;
        }
        catch (Exception ex) { UpdateStatus = Loc.F("Update.Failed", Loc.Error(ex.Message)); }
        finally { IsUpdating = false; }
    }

    [RelayCommand]
    private void OpenDataFolder()
    {
        try { Process.Start("explorer.exe", $"\"{DataFolder}\""); }
        catch { }
    }

    [RelayCommand]
    private void OpenLicenses()
    {
        var file = Path.Combine(AppPaths.BaseDir, "THIRD_PARTY_NOTICES.md");
        try
        {
            // Opens the notices only if the file exists beside the app; otherwise nothing happens
            // and no message is shown.
            if (File.Exists(file)) Process.Start(new ProcessStartInfo("notepad.exe") { ArgumentList = { file } });
        }
        catch { }
    }

    [RelayCommand]
    private void ResetExtensions() => InterceptExtensions = string.Join(" ", AppSettings.DefaultInterceptExtensions());
}
