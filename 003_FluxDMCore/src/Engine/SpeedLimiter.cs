using System.Diagnostics;

namespace FluxDM.Core.Engine;

/// <summary>
/// One budget of bytes per second shared by every connection of every download. Each chunk books
/// its share of time; a connection that books ahead of the clock waits for it.
/// </summary>
internal sealed class SpeedLimiter(Func<long> limit)
{
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private double _next;

    /// <summary>The read size that keeps the waits short at the current limit.</summary>
    public int ChunkSize => limit() is > 0 and var l ? (int)Math.Clamp(l / 8, 1024, 64 * 1024) : 64 * 1024;

    public Task WaitAsync(int bytes, CancellationToken ct)
    {
        var bytesPerSecond = limit();
        if (bytesPerSecond <= 0) return Task.CompletedTask;
        double wait;
        lock (_clock)
        {
            var now = _clock.Elapsed.TotalSeconds;
            // At most a quarter second of unused budget carries over, so an idle spell gives no burst.
            _next = Math.Max(_next, now - 0.25) + bytes / (double)bytesPerSecond;
            wait = _next - now;
        }
        return wait > 0.005 ? Task.Delay(TimeSpan.FromSeconds(wait), ct) : Task.CompletedTask;
    }
}
