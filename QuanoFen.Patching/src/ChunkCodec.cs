using System.IO.Compression;

namespace QuanoFen.Patching;

public static class ChunkCodec
{
    /// <summary>
    /// Decodes a chunk stored compressed ("z" in the manifest), which is Brotli. The known length
    /// sizes the output; a broken stream or any other length throws InvalidDataException.
    /// </summary>
    public static byte[] Decompress(byte[] stored, int uncompressedLength)
    {
        var output = new byte[uncompressedLength];
        if (!BrotliDecoder.TryDecompress(stored, output, out var written) || written != uncompressedLength)
        {
            throw new InvalidDataException($"Chunk did not decompress to {uncompressedLength} bytes.");
        }

        return output;
    }
}
