namespace FluxDM.Core;

public enum AppTheme { System, Light, Dark }

/// <summary>Everything the user can set, saved as settings.json.</summary>
public sealed class AppSettings
{
    public string DownloadDirectory { get; set; } = AppPaths.DefaultDownloadDir;
    public bool SortIntoCategoryFolders { get; set; }
    public bool StartWithWindows { get; set; }
    public bool CloseToTray { get; set; } = true;
    public AppTheme Theme { get; set; } = AppTheme.System;
    /// <summary>"system", "en" or "ar".</summary>
    public string Language { get; set; } = "system";

    public int MaxConcurrentDownloads { get; set; } = 3;
    public int MaxConnectionsPerDownload { get; set; } = 8;
    /// <summary>Bytes per second across all downloads; 0 means no limit.</summary>
    public long GlobalSpeedLimit { get; set; }
    public int MaxRetries { get; set; } = 5;
    public bool AutoResumeOnStartup { get; set; } = true;
    public bool AutoRetryFailed { get; set; } = true;
    public bool AskBeforeDuplicate { get; set; } = true;

    public string DefaultVideoContainer { get; set; } = "mp4";
    /// <summary>"best" or a quality label such as "1080p".</summary>
    public string DefaultVideoQuality { get; set; } = "best";
    public bool PreferH264 { get; set; } = true;
    public bool UseHardwareAcceleration { get; set; } = true;

    public bool InterceptBrowserDownloads { get; set; } = true;
    public bool ShowDialogForBrowserDownloads { get; set; } = true;
    public bool ShowVideoButton { get; set; } = true;
    public long MinInterceptSizeBytes { get; set; }
    public List<string> InterceptExtensions { get; set; } = DefaultInterceptExtensions();

    public bool AutoCheckUpdates { get; set; } = true;
    public bool ShowCompletionNotification { get; set; } = true;
    public bool MonitorClipboard { get; set; }
    public bool ShowFloatingWidget { get; set; }

    public AppSettings Clone()
    {
        var copy = (AppSettings)MemberwiseClone();
        copy.InterceptExtensions = new List<string>(InterceptExtensions);
        return copy;
    }

    public static List<string> DefaultInterceptExtensions() =>
    [
        "zip", "rar", "7z", "gz", "tar", "iso", "exe", "msi", "apk", "dmg", "pdf",
        "mp4", "mkv", "webm", "avi", "mov", "mp3", "m4a", "flac", "wav",
    ];
}
