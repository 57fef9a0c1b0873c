namespace BriteRio.Dcv2;

/// <summary>
/// Metadata for a DCv2 library item.
/// </summary>
public sealed record Dcv2Meta(
    string Id,
    string Name,
    string Mime,
    string Sha256,
    long Size,
    int ContentClass,
    int Priority,
    long TtlSec);
