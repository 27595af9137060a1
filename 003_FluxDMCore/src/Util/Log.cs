namespace FluxDM.Core.Util;

/// <summary>A plain text log in DataDir; logging never throws.</summary>
public static class Log
{
    private static readonly object Gate = new();
    private const long MaxSize = 2 * 1024 * 1024;

    public static string FilePath => Path.Combine(AppPaths.DataDir, "dortano.log");

    public static void Info(string message) => Write("INFO", message);
    public static void Warn(string message) => Write("WARN", message);
    public static void Error(string message, Exception? ex = null)
        => Write("ERROR", ex is null ? message : $"{message}: {ex}");

    private static void Write(string level, string message)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(AppPaths.DataDir);
                // One old generation is kept, so the log never grows without bound.
                var file = new FileInfo(FilePath);
                if (file.Exists && file.Length > MaxSize) File.Move(FilePath, FilePath + ".old", true);
                File.AppendAllText(FilePath, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}{Environment.NewLine}");
            }
        }
        catch { }
    }
}
