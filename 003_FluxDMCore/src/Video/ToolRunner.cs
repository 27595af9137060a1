using System.ComponentModel;
using System.Diagnostics;
using FluxDM.Core.Engine;

namespace FluxDM.Core.Video;

/// <summary>Runs yt-dlp or ffmpeg, hands each output line on, and kills the tree when canceled.</summary>
internal static class ToolRunner
{
    public sealed record Result(int ExitCode, string Output, string Errors);

    public static async Task<Result> RunAsync(string exe, IEnumerable<string> args, CancellationToken ct,
        Action<string>? onLine = null)
    {
        var psi = new ProcessStartInfo(exe)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8,
            StandardErrorEncoding = System.Text.Encoding.UTF8,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var process = new Process { StartInfo = psi };
        var output = new System.Text.StringBuilder();
        var errors = new System.Text.StringBuilder();
        process.OutputDataReceived += (_, e) => { if (e.Data is null) return; lock (output) output.AppendLine(e.Data); onLine?.Invoke(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data is null) return; lock (errors) errors.AppendLine(e.Data); onLine?.Invoke(e.Data); };
        try { process.Start(); }
        catch (Win32Exception) { throw new DownloadException("Required tool not found: " + Path.GetFileNameWithoutExtension(exe)); }
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        try { await process.WaitForExitAsync(ct); }
        catch (OperationCanceledException)
        {
            try { process.Kill(entireProcessTree: true); } catch { }
            throw;
        }
        process.WaitForExit();   // drains the output events
        return new Result(process.ExitCode, output.ToString(), errors.ToString());
    }
}
