/*
 * Runs the native host with no app behind it to check how it answers the extension on its own: it
 * refuses a wrong origin, rejects bad JSON and reports when the app is absent. The last test
 * stands in for the app with a pipe server of its own, to see what the host forwards. The class
 * shares the Pipe collection with BrowserBridgeTests, so a live bridge never answers these
 * requests.
 */
using System.IO.Pipes;
using System.Text.Json.Nodes;
using FluxDM.Core;
using FluxDM.Core.Ipc;

namespace FluxDM.Tests;

[Collection("Pipe")]
public class NativeHostTests
{
    [Fact]
    public async Task Ping_without_the_app_answers_not_running()
    {
        await using var host = new HostProcess(HostProcess.AllowedOrigin.TrimEnd('/'));
        var reply = await host.AskAsync("{\"type\":\"ping\"}");
        // The whole reply is compared, so no other field may appear when the app is not running.
        Assert.Equal("""{"ok":true,"appRunning":false}""", reply.ToJsonString());
        Assert.Equal(0, await host.ExitCodeAsync());
    }

    [Fact]
    public async Task Another_origin_is_refused_with_exit_code_2()
    {
        await using var host = new HostProcess("chrome-extension://someoneelse/");
        // The host quits without reading any message.
        Assert.Equal(2, await host.ExitCodeAsync());
    }

    [Fact]
    public async Task Malformed_json_answers_invalid_message()
    {
        await using var host = new HostProcess(HostProcess.AllowedOrigin);
        var reply = await host.AskAsync("{nope");
        Assert.False(reply["ok"]!.GetValue<bool>());
        Assert.Equal("Invalid message.", reply["error"]!.GetValue<string>());
    }

    [Fact]
    public async Task A_request_without_the_app_or_its_exe_answers_not_installed()
    {
        await using var host = new HostProcess(HostProcess.AllowedOrigin);
        var reply = await host.AskAsync("{\"type\":\"activate\"}");
        Assert.Contains("not installed correctly", reply["error"]!.GetValue<string>());
    }

    [Fact]
    public async Task A_request_is_forwarded_verbatim_and_the_reply_comes_back()
    {
        // A single instance under the app's pipe name stands in for the app.
        await using var server = new NamedPipeServerStream(AppInfo.PipeName, PipeDirection.InOut, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var listener = Task.Run(async () =>
        {
            await server.WaitForConnectionAsync();
            var raw = await Frame.ReadRawAsync(server, default);
            // Echoes the raw bytes as text, so the test can tell whether the host reformatted
            // them.
            await Frame.WriteAsync(server, new JsonObject { ["ok"] = true, ["echo"] = System.Text.Encoding.UTF8.GetString(raw!) }, default);
        });

        await using var host = new HostProcess(HostProcess.AllowedOrigin);
        const string request = """{"type":"ping","x":[1, 2]}""";
        var reply = await host.AskAsync(request);
        await listener;
        // The spacing in [1, 2] survives, so the host passed the bytes unchanged. The fake reply
        // had no appRunning, so the host added it.
        Assert.Equal(request, reply["echo"]!.GetValue<string>());
        Assert.True(reply["appRunning"]!.GetValue<bool>());
    }
}
