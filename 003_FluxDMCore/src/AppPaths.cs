namespace FluxDM.Core;

/// <summary>Where the app keeps its files and finds its tools.</summary>
public static class AppPaths
{
    public static string BaseDir => AppContext.BaseDirectory;
    public static string DataDir => Path.Combine(LocalAppData, "DortaNo");
    /// <summary>The folder of the pre-rename FluxDM builds.</summary>
    public static string LegacyDataDir => Path.Combine(LocalAppData, "FluxDM");
    public static string SettingsFile => Path.Combine(DataDir, "settings.json");
    public static string DefaultDownloadDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    public static string MainExePath => Path.Combine(BaseDir, "DortaNo.exe");
    public static string NativeHostExePath => Path.Combine(BaseDir, Exe("FluxDM.NativeHost"));
    public static string ExtensionDir => Path.Combine(BaseDir, "extension");
    public static string ToolsDir => Path.Combine(BaseDir, "tools");
    public static string DenoPath => Path.Combine(ToolsDir, Exe("deno"));
    public static string YtDlpPath => Tool("yt-dlp");
    public static string FfmpegPath => Tool("ffmpeg");
    public static string FfprobePath => Tool("ffprobe");

    private static string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    private static string Exe(string name) => OperatingSystem.IsWindows() ? name + ".exe" : name;

    /// <summary>
    /// A tool shipped under BaseDir/tools wins; otherwise it is run by name from PATH.
    /// </summary>
    private static string Tool(string name)
    {
        var bundled = Path.Combine(ToolsDir, Exe(name));
        return File.Exists(bundled) ? bundled : name;
    }
}
