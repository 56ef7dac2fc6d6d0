/*
 * Turns patch manifests and release pointers to and from compact JSON, gzip-compressing manifests
 * for storage, and builds the object keys under which releases are stored. Manifests written by
 * SerializeGzip are read back by DeserializeGzip, and SerializeJson pairs with DeserializeJson for
 * uncompressed local copies. Both key builders pass their commit or version through SanitizeCommit
 * first, so that key segment only holds letters, digits, '.', '-' and '_'.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuanoFen.Patching;

public static class ManifestCodec
{
    /// <summary>
    /// Shared by every call here: a null naming policy keeps declared or attribute-given names,
    /// null properties are left out, and output has no indentation, which keeps blobs small.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNamingPolicy = null,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false
    };

    public const string LatestPointerKey = "client/releases/latest.json";
    public const string RollbackPointerKey = "client/releases/rollback.json";
    public const string LauncherLatestPointerKey = "launcher/releases/latest.json";
    public const string LauncherRollbackPointerKey = "launcher/releases/rollback.json";

    public static byte[] SerializeGzip(PatchManifest manifest)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(manifest, JsonOptions);
        using var output = new MemoryStream();
        // The gzip stream is disposed inside this block so its trailer is written before ToArray
        // runs; leaveOpen keeps the MemoryStream readable afterwards.
        using (var gzip = new GZipStream(output, CompressionLevel.Optimal, leaveOpen: true))
        {
            gzip.Write(json, 0, json.Length);
        }

        return output.ToArray();
    }

    public static PatchManifest DeserializeGzip(byte[] gzipped)
    {
        using var input = new MemoryStream(gzipped);
        using var gzip = new GZipStream(input, CompressionMode.Decompress);
        var manifest = JsonSerializer.Deserialize<PatchManifest>(gzip, JsonOptions);
        // A JSON literal null gives a null result, which is turned into InvalidDataException so
        // callers never receive a null manifest.
        return manifest ?? throw new InvalidDataException("Manifest JSON deserialized to null.");
    }

    public static PatchManifest DeserializeJson(string json)
    {
        var manifest = JsonSerializer.Deserialize<PatchManifest>(json, JsonOptions);
        return manifest ?? throw new InvalidDataException("Manifest JSON deserialized to null.");
    }

    public static string SerializeJson(PatchManifest manifest) =>
        JsonSerializer.Serialize(manifest, JsonOptions);

    public static LatestPointer DeserializePointer(string json)
    {
        var pointer = JsonSerializer.Deserialize<LatestPointer>(json, JsonOptions);
        // A pointer whose commit is absent, empty or only whitespace is rejected here rather than
        // when a key is built from it.
        if (pointer is null || string.IsNullOrWhiteSpace(pointer.Commit))
        {
            throw new InvalidDataException("latest.json is missing a commit.");
        }

        return pointer;
    }

    public static string SerializePointer(LatestPointer pointer) =>
        JsonSerializer.Serialize(pointer, JsonOptions);

    /// <summary>Immutable object key when <paramref name="manifestSha256"/> is known; otherwise legacy path.</summary>
    public static string ManifestObjectKey(string commit, string? manifestSha256 = null)
    {
        var safeCommit = SanitizeCommit(commit);
        // Without a hash the key falls back to manifest.json.gz; with one, the hash is trimmed and
        // lowercased, so commit "v1 2" and hash " AB12 " give client/releases/v1_2/ab12.json.gz.
        if (string.IsNullOrWhiteSpace(manifestSha256))
        {
            return $"client/releases/{safeCommit}/manifest.json.gz";
        }

        return $"client/releases/{safeCommit}/{manifestSha256.Trim().ToLowerInvariant()}.json.gz";
    }

    /// <summary>Immutable launcher manifest key when <paramref name="manifestSha256"/> is known.</summary>
    public static string LauncherManifestObjectKey(string version, string? manifestSha256 = null)
    {
        var safe = SanitizeCommit(version);
        if (string.IsNullOrWhiteSpace(manifestSha256))
        {
            return $"launcher/releases/{safe}/manifest.json.gz";
        }

        return $"launcher/releases/{safe}/{manifestSha256.Trim().ToLowerInvariant()}.json.gz";
    }

    public static string SanitizeCommit(string commit)
    {
        if (string.IsNullOrWhiteSpace(commit))
        {
            throw new ArgumentException("Commit is empty.", nameof(commit));
        }

        // Trims first, then replaces every other character with '_', so " feat/x 1 " becomes
        // "feat_x_1"; non-ASCII letters and digits are kept, since char.IsLetterOrDigit accepts
        // them.
        var trimmed = commit.Trim();
        var chars = trimmed.ToCharArray();
        for (var i = 0; i < chars.Length; i++)
        {
            var c = chars[i];
            if (!char.IsLetterOrDigit(c) && c != '.' && c != '-' && c != '_')
            {
                chars[i] = '_';
            }
        }

        return new string(chars);
    }
}
