using System.Buffers.Binary;
using System.Text;
using System.Text.Json.Nodes;

namespace FluxDM.Core.Ipc;

/// <summary>
/// Native Messaging framing, used on the browser's stdio and on the app's pipe alike: a 4-byte
/// little-endian length, then that many bytes of UTF-8 JSON.
/// </summary>
public static class Frame
{
    /// <summary>The largest message accepted (the browser sends at most 4 GB, the app far less).</summary>
    public const int MaxLength = 64 * 1024 * 1024;

    /// <summary>Null at a clean end of stream; a frame cut short throws EndOfStreamException.</summary>
    public static async Task<byte[]?> ReadRawAsync(Stream stream, CancellationToken ct)
    {
        var header = new byte[4];
        var got = await FillAsync(stream, header, ct);
        if (got == 0) return null;
        if (got < 4) throw new EndOfStreamException("The stream ended inside a frame header.");
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        if (length < 0 || length > MaxLength) throw new InvalidDataException($"Frame length {length} is out of range.");
        var body = new byte[length];
        if (await FillAsync(stream, body, ct) < length) throw new EndOfStreamException("The stream ended inside a frame.");
        return body;
    }

    public static async Task WriteRawAsync(Stream stream, byte[] body, CancellationToken ct)
    {
        var header = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(header, body.Length);
        await stream.WriteAsync(header, ct);
        await stream.WriteAsync(body, ct);
        await stream.FlushAsync(ct);
    }

    /// <summary>Null at a clean end of stream; a frame that is not a JSON object throws.</summary>
    public static async Task<JsonObject?> ReadAsync(Stream stream, CancellationToken ct)
    {
        var raw = await ReadRawAsync(stream, ct);
        if (raw is null) return null;
        return JsonNode.Parse(raw) as JsonObject ?? throw new InvalidDataException("The message is not a JSON object.");
    }

    public static Task WriteAsync(Stream stream, JsonObject message, CancellationToken ct)
        => WriteRawAsync(stream, Encoding.UTF8.GetBytes(message.ToJsonString()), ct);

    private static async Task<int> FillAsync(Stream stream, byte[] buffer, CancellationToken ct)
    {
        var total = 0;
        while (total < buffer.Length)
        {
            var n = await stream.ReadAsync(buffer.AsMemory(total), ct);
            if (n == 0) break;
            total += n;
        }
        return total;
    }
}
