/*
 * Defines the JSON shapes of a release: a manifest listing unique content chunks and the files
 * built from them, and a small pointer naming which manifest is current. Files refer to chunks by
 * position in the Chunks list, so a chunk shared by several files is listed once. Short property
 * names keep the per-file and per-chunk entries compact.
 */
using System.Text.Json.Serialization;

namespace QuanoFen.Patching;

public sealed class PatchManifest
{
    /// <summary>
    /// When the field is absent on read, the initializer leaves it at 1.
    /// </summary>
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; set; } = 1;

    [JsonPropertyName("commit")]
    public string Commit { get; set; } = string.Empty;

    [JsonPropertyName("catalogHash")]
    public string CatalogHash { get; set; } = string.Empty;

    [JsonPropertyName("version")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Version { get; set; }

    [JsonPropertyName("catalogCount")]
    public int CatalogCount { get; set; }

    /// <summary>Build timestamp from the backend (optional display).</summary>
    [JsonPropertyName("buildTimeUtc")]
    public string? BuildTimeUtc { get; set; }

    /// <summary>When this client manifest was published (optional).</summary>
    [JsonPropertyName("publishedUtc")]
    public string? PublishedUtc { get; set; }

    [JsonPropertyName("chunks")]
    public List<ChunkEntry> Chunks { get; set; } = new();

    /// <summary>
    /// Each file's ChunkIndexes are positions in Chunks, listed in the order their bytes appear in
    /// the file.
    /// </summary>
    [JsonPropertyName("files")]
    public List<FileEntry> Files { get; set; } = new();
}

public sealed class ChunkEntry
{
    [JsonPropertyName("h")]
    public string Hash { get; set; } = string.Empty;

    [JsonPropertyName("n")]
    public int UncompressedLength { get; set; }

    /// <summary>Present only for compressed blobs.</summary>
    [JsonPropertyName("z")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? StoredLength { get; set; }

    /// <summary>
    /// A chunk counts as compressed purely by the presence of "z"; EffectiveStoredLength then gives
    /// the bytes actually stored, so n=1000 with z=400 gives 400, while no z gives 1000.
    /// </summary>
    [JsonIgnore]
    public bool IsCompressed => StoredLength.HasValue;

    [JsonIgnore]
    public int EffectiveStoredLength => StoredLength ?? UncompressedLength;
}

public sealed class FileEntry
{
    [JsonPropertyName("p")]
    public string Path { get; set; } = string.Empty;

    [JsonPropertyName("n")]
    public long Length { get; set; }

    [JsonPropertyName("h")]
    public string Hash { get; set; } = string.Empty;

    [JsonPropertyName("c")]
    public List<int> ChunkIndexes { get; set; } = new();
}

/// <summary>
/// Pointer document stored under a fixed key such as client/releases/latest.json;
/// ManifestCodec.DeserializePointer reads it and insists on a non-blank Commit.
/// </summary>
public sealed class LatestPointer
{
    [JsonPropertyName("commit")]
    public string Commit { get; set; } = string.Empty;

    /// <summary>
    /// Object key to the per-release manifest blob. When <see cref="ManifestSha256"/> is set, the key is
    /// immutable: <c>client/releases/{commit}/{sha256}.json.gz</c>.
    /// </summary>
    [JsonPropertyName("manifestKey")]
    public string ManifestKey { get; set; } = string.Empty;

    /// <summary>SHA256 of the manifest JSON before gzip encoding (used for immutable <see cref="ManifestKey"/>).</summary>
    [JsonPropertyName("manifestSha256")]
    public string ManifestSha256 { get; set; } = string.Empty;

    [JsonPropertyName("catalogHash")]
    public string CatalogHash { get; set; } = string.Empty;

    [JsonPropertyName("version")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Version { get; set; }

    [JsonPropertyName("catalogCount")]
    public int CatalogCount { get; set; }

    [JsonPropertyName("publishedUtc")]
    public string PublishedUtc { get; set; } = string.Empty;

    [JsonPropertyName("sourceSha256")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SourceSha256 { get; set; }
}
