using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using FluxDM.Core.Engine;
using FluxDM.Core.Util;

namespace FluxDM.Core.Update;

/// <summary>The update manifest: what the newest version is and where its installer lies.</summary>
public sealed class UpdateManifest
{
    public string Product { get; set; } = "";
    public string Version { get; set; } = "";
    /// <summary>Versions below this cannot update in place.</summary>
    public string? MinimumVersion { get; set; }
    public string InstallerUrl { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
    /// <summary>Release notes by language code.</summary>
    public Dictionary<string, string> Notes { get; set; } = new();

    /// <summary>The notes in that language, else the English ones.</summary>
    public string NotesFor(string language)
        => Notes.TryGetValue(language, out var notes) && !string.IsNullOrWhiteSpace(notes) ? notes : Notes.GetValueOrDefault("en") ?? "";
}

/// <summary>Checks the manifest, offers a newer version and installs it.</summary>
public sealed class UpdateService(string manifestUrl)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };
    private static string SkipFile => Path.Combine(AppPaths.DataDir, "update-skip.json");
    private static string UpdatesDir => Path.Combine(AppPaths.DataDir, "updates");

    /// <summary>A status text for the settings page.</summary>
    public event Action<string>? StatusChanged;
    /// <summary>A newer version; true when this version is below its minimum and cannot update in place.</summary>
    public event Action<UpdateManifest, bool>? UpdateAvailable;

    /// <summary>An automatic check does not offer a skipped version again; a manual one does.</summary>
    public async Task CheckAsync(bool manual)
    {
        StatusChanged?.Invoke("Checking for updates…");
        try
        {
            var manifest = JsonSerializer.Deserialize<UpdateManifest>(await Http.GetStringAsync(manifestUrl), Json)
                           ?? throw new DownloadException("The update information is empty.");
            if (!Version.TryParse(manifest.Version, out var latest))
                throw new DownloadException("The update information has no valid version.");
            var current = Version.Parse(AppInfo.Version);
            if (latest <= current || (!manual && JsonStore.Load<Dictionary<string, string>>(SkipFile)?.GetValueOrDefault("version") == manifest.Version))
            {
                StatusChanged?.Invoke($"DortaNo {AppInfo.Version} is up to date.");
                return;
            }
            var tooOld = Version.TryParse(manifest.MinimumVersion, out var minimum) && current < minimum;
            StatusChanged?.Invoke($"DortaNo {manifest.Version} is available.");
            UpdateAvailable?.Invoke(manifest, tooOld);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or DownloadException or TaskCanceledException)
        {
            Log.Warn("Update check failed: " + ex.Message);
            StatusChanged?.Invoke("Could not check for updates: " + ex.Message);
        }
    }

    /// <summary>That version is not offered again by automatic checks.</summary>
    public void Skip(UpdateManifest manifest)
        => JsonStore.Save(SkipFile, new Dictionary<string, string> { ["version"] = manifest.Version });

    /// <summary>
    /// Downloads the installer with progress 0..100, checks its announced size and SHA-256 (a file
    /// that fails is deleted), then starts it.
    /// </summary>
    public async Task InstallAsync(UpdateManifest manifest, IProgress<double> progress, CancellationToken ct)
    {
        Directory.CreateDirectory(UpdatesDir);
        var path = Path.Combine(UpdatesDir, $"DortaNo-Setup-{FileNameHelper.Sanitize(manifest.Version)}.exe");
        try
        {
            using (var response = await Http.GetAsync(manifest.InstallerUrl, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                response.EnsureSuccessStatusCode();
                var size = manifest.Size > 0 ? manifest.Size : response.Content.Headers.ContentLength ?? -1;
                await using var body = await response.Content.ReadAsStreamAsync(ct);
                await using var file = File.Create(path);
                var buffer = new byte[81920];
                long total = 0;
                int n;
                progress.Report(0);
                while ((n = await body.ReadAsync(buffer, ct)) > 0)
                {
                    total += n;
                    if (manifest.Size > 0 && total > manifest.Size) throw new DownloadException("The installer is larger than announced.");
                    await file.WriteAsync(buffer.AsMemory(0, n), ct);
                    if (size > 0) progress.Report(100.0 * total / size);
                }
                if (manifest.Size > 0 && total != manifest.Size) throw new DownloadException("The installer download is incomplete.");
            }
            string hash;
            await using (var file = File.OpenRead(path))
                hash = Convert.ToHexString(await SHA256.HashDataAsync(file, ct));
            if (!hash.Equals(manifest.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                throw new DownloadException("The installer failed its integrity check (SHA-256) and was deleted.");
            progress.Report(100);
        }
        catch
        {
            File.Delete(path);
            throw;
        }
        if (OperatingSystem.IsWindows()) Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }
}
