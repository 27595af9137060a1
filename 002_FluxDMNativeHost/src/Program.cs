using FluxDM.Core;
using FluxDM.Core.Ipc;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;

namespace FluxDM.NativeHost;

internal static class Program
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CreateProcess(string? app, StringBuilder cmd, nint pa, nint ta, bool inherit, uint flags,
        nint env, string? dir, ref STARTUPINFO si, out PROCESS_INFORMATION pi);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(nint h);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetNamedPipeServerProcessId(nint pipe, out uint serverProcessId);
    [DllImport("user32.dll", SetLastError = true)]
    static extern bool AllowSetForegroundWindow(uint processId);

    /// <summary>
    /// 1 &lt;&lt; 20 is 1,048,576 bytes.
    /// </summary>
    const int MaxReplyToBrowser = 1 << 20; // 1 MB: the browser's limit for a message from the host

    /// <summary>
    /// Exit code 2 means the caller was refused; 0 means the browser closed the stream.
    /// </summary>
    static async Task<int> Main(string[] args)
    {
        var origin = args.FirstOrDefault(a => a.StartsWith("chrome-extension://", StringComparison.OrdinalIgnoreCase));
        const string AllowedOrigin = "chrome-extension://" + AppInfo.ExtensionId + "/";
        // Trimming and re-adding one slash lets the origin match with or without trailing slashes.
        if (origin is null || !string.Equals(origin.TrimEnd('/') + "/", AllowedOrigin, StringComparison.OrdinalIgnoreCase))
            return 2; // refuse third parties

        var stdin = Console.OpenStandardInput();
        var stdout = Console.OpenStandardOutput();

        try
        {
            while (true)
            {
                var raw = await Frame.ReadRawAsync(stdin, CancellationToken.None);
                if (raw is null) break; // the browser went away

                var reply = await HandleAsync(raw);
                var bytes = Encoding.UTF8.GetBytes(reply.ToJsonString());
                // The browser rejects replies above its limit, so send a short error instead.
                if (bytes.Length > MaxReplyToBrowser)
                    bytes = Encoding.UTF8.GetBytes(new JsonObject
                    {
                        ["ok"] = false,
                        ["error"] = "Reply too large."
                    }.ToJsonString());
                await Frame.WriteRawAsync(stdout, bytes, CancellationToken.None);
            }
        }
        catch (EndOfStreamException) { }
        catch (IOException) { }
        return 0;
    }

    static async Task<JsonObject> HandleAsync(byte[] raw)
    {
        JsonObject req;
        // Malformed JSON, a JSON null and a non-object (AsObject throws) all end in the same
        // error.
        try { req = JsonNode.Parse(raw)?.AsObject() ?? throw new InvalidDataException(); }
        catch { return Error("Invalid message."); }

        var type = req["type"]?.GetValue<string>() ?? "";
        var pipe = AppInfo.PipeName;

        var conn = await PipeClient.TryConnectAsync(pipe, TimeSpan.FromMilliseconds(400));
        if (conn is null)
        {
            // A ping before the app is up would only wake it and tell the browser nothing;
            // the real message right behind it does that exactly once, and gets its answer.
            if (type == "ping") return new JsonObject { ["ok"] = true, ["appRunning"] = false };

            if (!StartApp())
                return Error("DortaNo is not installed correctly (DortaNo.exe was not found).");

            // Cold start: the app takes a while when it is launched for real.
            var sw = Stopwatch.StartNew();
            // Each round waits 250 ms plus up to 400 ms for the connect, so the 25 s allow about
            // 38 to 100 attempts.
            while (conn is null && sw.Elapsed < TimeSpan.FromSeconds(25))
            {
                await Task.Delay(250);
                conn = await PipeClient.TryConnectAsync(pipe, TimeSpan.FromMilliseconds(400));
            }
            if (conn is null)
                return Error("DortaNo did not start in time.");
        }
        // Each request uses its own connection, which is disposed when the request ends.
        await using var connection = conn;

        // Grant the app's own process the right to come to the foreground. A process
        // launched by Native Messaging holds no foreground rights of its own, so the
        // app's window would otherwise stay in the background. Naming the running
        // instance here lets the app raise itself when an addDownload/downloadVideo/
        // activate/openUrl arrives. A ping grants nothing.
        var needsFocus = type is "addDownload" or "downloadVideo" or "activate" or "openUrl";
        if (needsFocus)
            try
            {
                // This runs before the request is forwarded, so the app already holds the
                // foreground right when it handles the message.
                if (GetNamedPipeServerProcessId(conn.SafePipeHandle.DangerousGetHandle(), out uint srv))
                    AllowSetForegroundWindow(srv);
            }
            catch { }

        // The app resolves and answers, so this can take as long as the page does.
        using var cts = new CancellationTokenSource(type == "probeVideo" ? TimeSpan.FromMinutes(4) : TimeSpan.FromSeconds(60));
        try
        {
            // Forward the request verbatim.
            await Frame.WriteRawAsync(conn, raw, cts.Token);
            // A null frame means the app closed the pipe.
            var reply = await Frame.ReadAsync(conn, cts.Token) ?? Error("DortaNo closed the connection.");
            if (type == "ping") reply["appRunning"] = true;
            return reply;
        }
        catch (OperationCanceledException) { return Error("DortaNo did not answer in time."); }
        catch (Exception ex) { return Error("Communication with DortaNo failed: " + ex.Message); }
    }

    static JsonObject Error(string message) => new() { ["ok"] = false, ["error"] = message };

    static bool StartApp()
    {
        // Next to this exe.
        var exe = Path.Combine(AppContext.BaseDirectory, "DortaNo.exe");
        if (!File.Exists(exe)) return false;

        // Started the way the app itself starts at sign-in, so it comes up quietly rather
        // than opening a window for somebody who only went to a page.
        // The quotes keep a path with spaces as a single argument.
        var cmdline = $"\"{exe}\" --background";

        // Leave the job first: CREATE_BREAKAWAY_FROM_JOB | CREATE_NEW_PROCESS_GROUP | DETACHED_PROCESS.
        var si = new STARTUPINFO();
        // CreateProcess needs cb set to the structure's size; a zeroed cb is rejected.
        si.cb = Marshal.SizeOf<STARTUPINFO>();
        // The first attempt also leaves the browser's job object; if that job forbids breakaway,
        // CreateProcess fails, so the second set retries without CREATE_BREAKAWAY_FROM_JOB.
        foreach (uint flags in new uint[] { 0x01000000u | 0x200u | 0x8u, 0x200u | 0x8u /* without breakaway */ })
        {
            // A StringBuilder is passed because CreateProcessW may write into the command-line
            // buffer.
            if (CreateProcess(null, new StringBuilder(cmdline), default, default, false, flags, default,
                              Path.GetDirectoryName(exe), ref si, out var pi))
            {
                // Nothing waits on the app, so both handles are closed at once rather than held
                // for the helper's lifetime.
                CloseHandle(pi.hProcess);
                CloseHandle(pi.hThread);
                return true;
            }
        }
        return false;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct STARTUPINFO
    {
        public int cb; public string lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public nint lpReserved2, hStdInput, hStdOutput, hStdError;
    }
    struct PROCESS_INFORMATION { public nint hProcess, hThread; public int dwProcessId, dwThreadId; }
}
