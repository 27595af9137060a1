/*
 * Loads and saves the app settings as JSON, repairing loaded values so the rest of the app can
 * rely on them.
 */
using FluxDM.Core;
using FluxDM.Core.Models;
using FluxDM.Core.Util;
using System.Windows;
namespace FluxDM.App.Services;
public static class SettingsStore
{
    public static AppSettings Load()
    {
        var s = JsonStore.Load<AppSettings>(AppPaths.SettingsFile) ?? new AppSettings();
        if (!FileNameHelper.IsValidDirectory(s.DownloadDirectory))
            s.DownloadDirectory = AppPaths.DefaultDownloadDir;
        // Out-of-range counts are pulled into range; for example, 0 concurrent downloads becomes 1
        // and 50 connections becomes 32.
        s.MaxConcurrentDownloads = Math.Clamp(s.MaxConcurrentDownloads, 1, 20);
        s.MaxConnectionsPerDownload = Math.Clamp(s.MaxConnectionsPerDownload, 1, 32);
        if (s.InterceptExtensions.Count == 0) s.InterceptExtensions = AppSettings.DefaultInterceptExtensions();
        return s;
    }
    public static void Save(AppSettings s)
    {
        // A failed save is logged rather than thrown, so callers never see the exception.
        try { JsonStore.Save(AppPaths.SettingsFile, s); }
        catch (Exception ex) { Log.Error("Saving settings failed", ex); }
    }
}
