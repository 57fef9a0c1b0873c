using System.Text.Json.Serialization;

namespace BriteRio.Dcv2;

/// <summary>
/// An item in a DCv2 schedule playlist.
/// </summary>
/// <param name="Id">Media ID from the asset library.</param>
/// <param name="DurationMs">Display duration in milliseconds.</param>
/// <param name="Priority">Item priority.</param>
public sealed record Dcv2ScheduleItem(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("durationMs")] int DurationMs,
    [property: JsonPropertyName("priority")] int Priority = 0);
