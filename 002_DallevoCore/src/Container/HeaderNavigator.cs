using System.Text;

namespace Dallevo.Core.Container;

/// <summary>
/// Walks the header that InitializeContainer writes (id, version, wrapped key, wrapped password,
/// full-encryption flag) to the field that holds the metadata offset, size and reserved size.
/// </summary>
internal static class HeaderNavigator
{
    internal readonly record struct HeaderPositions(long MetaOffsetFieldPos);

    public static HeaderPositions FindMetadataHeaderPositions(Stream stream)
    {
        stream.Seek(0, SeekOrigin.Begin);
        using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);
        reader.ReadBytes(reader.ReadInt16());
        var version = Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt16()));
        for (int blob = 0; blob < 2; blob++)
        {
            // VERSION 2.1 stores the wrapped key and password as raw 256-byte blobs.
            int length = version == "VERSION 2.1" ? 256 : reader.ReadInt32();
            stream.Seek(length, SeekOrigin.Current);
        }
        stream.Seek(1, SeekOrigin.Current);
        return new HeaderPositions(stream.Position);
    }
}
