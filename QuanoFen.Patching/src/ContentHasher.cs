using System.Security.Cryptography;

namespace QuanoFen.Patching;

/// <summary>
/// Lower-case hex SHA-256, the form chunk and file hashes take in manifests.
/// </summary>
public static class ContentHasher
{
    public static string Sha256Hex(byte[] data) =>
        Convert.ToHexStringLower(SHA256.HashData(data));

    public static string Sha256File(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }
}
