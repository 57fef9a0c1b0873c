namespace BriteRio.Dcv2;

/// <summary>
/// Result of a DCv2 upload 'end' operation.
/// </summary>
public sealed record Dcv2UploadResult(
    string Id,
    string Sha256,
    long Size,
    bool Duplicate);
