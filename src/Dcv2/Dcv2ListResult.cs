namespace BriteRio.Dcv2;

/// <summary>
/// Result of a DCv2 library list operation.
/// </summary>
public sealed record Dcv2ListResult(
    IReadOnlyList<Dcv2Item> Items,
    int Count,
    string Etag);
