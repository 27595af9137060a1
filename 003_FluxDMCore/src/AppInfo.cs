namespace FluxDM.Core;

/// <summary>Product facts shared by the app, the native host and the engine.</summary>
public static class AppInfo
{
    /// <summary>The assembly's version as major.minor.build, e.g. "1.0.0".</summary>
    public static string Version { get; } = typeof(AppInfo).Assembly.GetName().Version is { } v
        ? $"{v.Major}.{v.Minor}.{Math.Max(0, v.Build)}" : "1.0.0";

    /// <summary>
    /// The app's named pipe. The user name keeps two users on one machine apart.
    /// </summary>
    public static string PipeName { get; } = "DortaNo-" + Environment.UserName;

    /// <summary>
    /// The companion extension's id, the one place the host's allowed origin, the registered
    /// manifest and the settings page read it from. The store id is not known yet.
    /// </summary>
    public const string ExtensionId = "EXTENSION_ID_PLACEHOLDER";

    /// <summary>Where the app reads what the newest version is.</summary>
    public const string UpdateManifestUrl = "https://pribetix.com/dortano/update.json";
}
