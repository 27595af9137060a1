using System.IO.Pipes;

namespace FluxDM.Core.Ipc;

public static class PipeClient
{
    /// <summary>A connected client stream, or null when nothing listens within the timeout.</summary>
    public static async Task<NamedPipeClientStream?> TryConnectAsync(string name, TimeSpan timeout)
    {
        var client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            await client.ConnectAsync((int)timeout.TotalMilliseconds);
            return client;
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
        {
            await client.DisposeAsync();
            return null;
        }
    }
}
