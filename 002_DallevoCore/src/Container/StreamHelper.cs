namespace Dallevo.Core.Container;

/// <summary>
/// Little-endian reads from the archive stream, blocking or awaited as the caller's useAsync says.
/// A stream that ends early throws EndOfStreamException.
/// </summary>
internal static class StreamHelper
{
    public static async Task<byte[]> ReadBytesAsync(Stream stream, int count, bool useAsync, CancellationToken ct)
    {
        var buffer = new byte[count];
        if (useAsync)
            await stream.ReadExactlyAsync(buffer, ct);
        else
            stream.ReadExactly(buffer);
        return buffer;
    }

    public static async Task<short> ReadInt16Async(Stream stream, bool useAsync, CancellationToken ct)
        => BitConverter.ToInt16(await ReadBytesAsync(stream, 2, useAsync, ct));

    public static async Task<int> ReadInt32Async(Stream stream, bool useAsync, CancellationToken ct)
        => BitConverter.ToInt32(await ReadBytesAsync(stream, 4, useAsync, ct));

    public static async Task<bool> ReadBooleanAsync(Stream stream, bool useAsync, CancellationToken ct)
        => (await ReadBytesAsync(stream, 1, useAsync, ct))[0] != 0;
}
