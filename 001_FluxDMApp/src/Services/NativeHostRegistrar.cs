using System.IO;
using System.Text.Json;
using FluxDM.Core;
using FluxDM.Core.Util;
using Microsoft.Win32;

namespace FluxDM.App.Services;

/// <summary>Writes the per-user Native Messaging host manifest and registry
/// entries for Chromium-based browsers so the MV3 extension can talk to the app.</summary>
public static class NativeHostRegistrar
{
    /// <summary>
    /// The same string is the manifest file name, the registry subkey name and the manifest "name"
    /// field.
    /// </summary>
    private const string HostName = "com.pribetix.dortano";
    private const string LegacyHostName = "com.fluxdm.host";
    private const string ExtensionOrigin = "chrome-extension://" + AppInfo.ExtensionId + "/";

    public static string ManifestPath => Path.Combine(AppPaths.DataDir, "native-host",
        HostName + ".json");

    public static string InstalledDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Programs", "DortaNo");

    /// <summary>True when this copy runs from the install folder. A copy elsewhere
    /// takes over the registration only when forced, or when the registered host
    /// is missing or is this copy's own executable.</summary>
    private static bool IsInstalledCopy =>
        string.Equals(Path.GetFullPath(AppPaths.BaseDir).TrimEnd('\\'),
            Path.GetFullPath(InstalledDir).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);

    public static void EnsureRegistered(bool force = false)
    {
        try
        {
            // Without the host executable nothing is written, and any existing registration stays
            // as it is.
            if (!File.Exists(AppPaths.NativeHostExePath))
            {
                Log.Warn("Native host executable not found; browser integration not registered.");
                return;
            }

            // A copy outside the install folder claims the registration only when forced, when
            // none is recorded, when it already points here, or when the recorded executable is
            // gone.
            if (!force && !IsInstalledCopy)
            {
                var existing = RegisteredHostPath();
                if (existing != null
                    && !string.Equals(existing, AppPaths.NativeHostExePath, StringComparison.OrdinalIgnoreCase)
                    && File.Exists(existing))
                {
                    Log.Info("Browser connector belongs to " + existing + "; leaving it unchanged.");
                    return;
                }
            }

            var manifest = JsonSerializer.Serialize(new
            {
                name = HostName,
                description = "DortaNo browser integration",
                path = AppPaths.NativeHostExePath,
                type = "stdio",
                allowed_origins = new[] { ExtensionOrigin },
            }, new JsonSerializerOptions { WriteIndented = true });

            Directory.CreateDirectory(Path.GetDirectoryName(ManifestPath)!);
            // The manifest is rewritten only when its content differs, so an unchanged start
            // leaves the file untouched.
            if (!File.Exists(ManifestPath) || File.ReadAllText(ManifestPath) != manifest)
                File.WriteAllText(ManifestPath, manifest);

            foreach (var browserKey in BrowserKeys)
            {
                // Each browser reads the manifest location from the default value of this subkey.
                // CreateSubKey opens the subkey if it already exists.
                using var key = Registry.CurrentUser.CreateSubKey(
                    browserKey + HostName);
                if (key.GetValue(null) as string != ManifestPath)
                    key.SetValue(null, ManifestPath);
            }

            // Legacy entries are removed only by the installed copy.
            if (IsInstalledCopy)
                RemoveLegacyRegistration();
        }
        catch (Exception ex)
        {
            Log.Error("Native host registration failed", ex);
        }
    }

    /// <summary>Removes only the legacy host name this integration used
    /// to register (com.fluxdm.host), leaving every per-user data file and
    /// unrelated extension/profile state untouched.</summary>
    public static void RemoveLegacyRegistration()
    {
        foreach (var browserKey in BrowserKeys)
        {
            // Passing false means an absent key does not throw. The catch covers any other
            // registry error.
            try { Registry.CurrentUser.DeleteSubKeyTree(browserKey + LegacyHostName, false); }
            catch { /* already absent */ }
        }
        try { File.Delete(Path.Combine(AppPaths.DataDir, "native-host", LegacyHostName + ".json")); }
        catch { /* already absent */ }
        try { File.Delete(Path.Combine(AppPaths.LegacyDataDir, "native-host", LegacyHostName + ".json")); }
        catch { /* already absent */ }
    }

    /// <summary>The native host executable this user's browser connector
    /// currently points at, or null.</summary>
    public static string? RegisteredHostPath()
    {
        try
        {
            // the user-data manifest is the registration record; read path from it
            if (!File.Exists(ManifestPath)) return null;
            // The path comes from the manifest file, not the registry. Malformed JSON yields null.
            using var doc = JsonDocument.Parse(File.ReadAllText(ManifestPath));
            return doc.RootElement.TryGetProperty("path", out var p) ? p.GetString() : null;
        }
        catch { return null; }
    }

    /// <summary>That one browser's registry key is ours, its manifest exists and
    /// the manifest points at an existing executable.</summary>
    public static bool IsRegisteredFor(string browser)
    {
        // Any name other than "Brave" checks the Chrome key. The Chromium and Edge keys are never
        // consulted here.
        var key = browser == "Brave" ? BrowserKeys[1] : BrowserKeys[0];
        using var sub = Registry.CurrentUser.OpenSubKey(key + HostName);
        var value = sub?.GetValue(null) as string;
        return value != null && File.Exists(value) && RegisteredHostPath() is { } p && File.Exists(p);
    }

    public static void Unregister()
    {
        foreach (var browserKey in BrowserKeys)
        {
            try { Registry.CurrentUser.DeleteSubKeyTree(browserKey + HostName, false); }
            catch { /* already absent */ }
        }
        try { File.Delete(ManifestPath); } catch { /* already absent */ }
    }

    private static readonly string[] BrowserKeys =
    {
        @"Software\Google\Chrome\NativeMessagingHosts\",
        @"Software\BraveSoftware\Brave-Browser\NativeMessagingHosts\",
        @"Software\Chromium\NativeMessagingHosts\",
        @"Software\Microsoft\Edge\NativeMessagingHosts\",
    };
}

/// <summary>Run-at-login toggle via HKCU Run key. Also removes the
/// pre-rename "FluxDM" entry so no stale Run-key value survives the upgrade.</summary>
public static class StartupRegistrar
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "DortaNo";

    public static void Apply(bool enabled)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey)!;
            if (enabled)
                key.SetValue(ValueName, $"\"{AppPaths.MainExePath}\" --background");
            else if (key.GetValue(ValueName) != null)
                key.DeleteValue(ValueName, false);
            // The pre-rename value is removed whether the toggle is on or off.
            if (key.GetValue("FluxDM") != null)
                key.DeleteValue("FluxDM", false);
        }
        catch (Exception ex)
        {
            Log.Warn("Startup registration failed: " + ex.Message);
        }
    }
}

public static class Browsers
{
    public static string? ChromePath => FindExe(@"Google\Chrome\Application\chrome.exe");
    public static string? BravePath => FindExe(@"BraveSoftware\Brave-Browser\Application\brave.exe");

    private static string? FindExe(string relative)
    {
        // The first match in this order wins: Program Files, Program Files (x86), then the
        // per-user LocalAppData. Null means none was found.
        foreach (var root in new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        })
        {
            var candidate = Path.Combine(root, relative);
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }
}
