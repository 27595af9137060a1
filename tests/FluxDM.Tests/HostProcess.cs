/*
 * Starts the native host with dotnet from the test output folder, passing the origin as its only
 * argument and redirecting stdin and stdout. AskAsync sends one frame and waits up to 60 seconds
 * for one frame back. ExitCodeAsync closes stdin so the host sees the end of its input, then waits
 * for it to quit.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;
using FluxDM.Core;
using FluxDM.Core.Ipc;

namespace FluxDM.Tests;

/// <summary>The native host run as the browser runs it: the origin argument, frames on stdio.</summary>
internal sealed class HostProcess : IAsyncDisposable
{
    /// <summary>
    /// The extension's origin with a trailing slash; one test trims the slash to show the host also
    /// accepts it without one.
    /// </summary>
    public static readonly string AllowedOrigin = $"chrome-extension://{AppInfo.ExtensionId}/";
    private readonly Process _process;

    public HostProcess(string origin)
    {
        var psi = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "FluxDM.NativeHost.dll"));
        psi.ArgumentList.Add(origin);
        _process = Process.Start(psi)!;
    }

    public async Task<JsonObject> AskAsync(string json)
    {
        await Frame.WriteRawAsync(_process.StandardInput.BaseStream, Encoding.UTF8.GetBytes(json), default);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        return (await Frame.ReadAsync(_process.StandardOutput.BaseStream, cts.Token))!;
    }

    public async Task<int> ExitCodeAsync()
    {
        _process.StandardInput.Close();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        await _process.WaitForExitAsync(cts.Token);
        return _process.ExitCode;
    }

    public async ValueTask DisposeAsync()
    {
        // A host still waiting for input is killed, since disposing never closes stdin.
        if (!_process.HasExited) { _process.Kill(); await _process.WaitForExitAsync(); }
        _process.Dispose();
    }
}
