namespace BriteRio.Dcv2;

/// <summary>
/// An item in the DCv2 library (photo, video, creative).
/// </summary>
public sealed record Dcv2Item(
    string Id,
    string Name,
    string Mime,
    long Size,
    int ContentClass);
