namespace Elratra.Patching;

/// <summary>The shard's differential-patch manifest, read by Patcher's web (camelCase) JSON options.</summary>
internal sealed class PatchManifest
{
    public string ObjectsUrl { get; init; } = string.Empty;
    public int BlockSize { get; init; }
    // "identity" allows block-wise range requests; "gzip" objects are always fetched whole.
    public string Encoding { get; init; } = "identity";
    public PatchFile[] Files { get; init; } = [];
}

internal sealed class PatchFile
{
    public string Path { get; init; } = string.Empty;
    // The version that last changed the file; Patcher.Changed skips it for newer installations.
    public string Since { get; init; } = string.Empty;
    public long Size { get; init; }
    public string Sha256 { get; init; } = string.Empty;
    // The first 32 hex digits of each block's SHA-256; null when the file can only be fetched whole.
    public string[]? Blocks { get; init; }
    public bool Exec { get; init; }
}

internal readonly record struct PatchProgress(string Stage, double Percent);
