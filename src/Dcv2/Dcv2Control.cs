using System.Text.Json;

namespace BriteRio.Dcv2;

/// <summary>
/// A DC v2 schedule request: the playlist items to apply to the device.
/// </summary>
public sealed record Dcv2ScheduleRequest(
    IReadOnlyList<Dcv2ScheduleItem> Items);

/// <summary>
/// Applied is 0 and ScheduleId is empty when the response omits those fields.
/// </summary>
public sealed record Dcv2ScheduleApplyResult(int Applied, string ScheduleId);

public sealed record Dcv2ScheduleEntry(int EntryIdx, string Id, int Priority, int DurationMs);

public sealed record Dcv2ScheduleGetResult(
    int Version,
    string ScheduleId,
    int Count,
    IReadOnlyList<Dcv2ScheduleEntry> Items);

public sealed record Dcv2Error(
    int StatusCode,
    string Code,
    int? RetryAfter = null)
{
    /// <summary>
    /// <c>unsupported_class</c>: this node's resources have no playlist, so a
    /// scheduled playlist cannot play.
    /// </summary>
    public bool IsUnsupportedClass => Code == "unsupported_class";

    /// <summary>Store-layer exhaustion (507 / insufficient_storage / no free entry or session slot).</summary>
    public bool IsStorageExhausted =>
        StatusCode == 507 || Code is "insufficient_storage" or "no_entry_slot" or "no_session_slot";

    /// <summary>Retriable transient: a storage store switch is in flight.</summary>
    public bool IsStoreSwitching => StatusCode == 503 && Code == "store_switching";

    /// <summary>Retriable transient: storage unresolved at schedule-start fire.</summary>
    public bool IsStorageUnresolved => StatusCode == 503 && Code == "storage_unresolved";

    /// <summary>
    /// Only the two 503 cases count as retriable. Storage exhaustion and unsupported_class are not,
    /// so retrying them after RetryDelay will not help.
    /// </summary>
    public bool IsRetriableTransient => IsStoreSwitching || IsStorageUnresolved;

    /// <summary>Server retry_after (seconds) → TimeSpan; defaults to 30s.</summary>
    public TimeSpan RetryDelay => TimeSpan.FromSeconds(RetryAfter ?? 30);
}

/// <summary>
/// Builds the DC v2 playlist JSON: version 2, a fixed schedule id, the append
/// merge strategy and one entry per item with a zero time window and looped playback.
/// </summary>
public static class Dcv2ScheduleBuilder
{
    /// <summary>
    /// Every playlist POST is sent under this one schedule id with the append strategy.
    /// </summary>
    internal const string FixedScheduleId = "sc_playlist";
    internal const string MergeStrategy = "append";

    public static string BuildPlaylistJson(IReadOnlyList<Dcv2ScheduleItem> items)
    {
        // duration_sec uses integer division, so sub-second parts are dropped: 2500 ms becomes 2
        // and 999 ms becomes 0.
        var envelope = new
        {
            version = 2,
            schedule_id = FixedScheduleId,
            merge_strategy = MergeStrategy,
            items = items.Select(it => new
            {
                id = it.Id,
                duration_sec = it.DurationMs / 1000,
                priority = it.Priority,
                window = new { start = 0, end = 0 },
                playback = new { mode = "loop", repeat = 0, interval = 0 }
            })
        };
        return JsonSerializer.Serialize(envelope);
    }
}

public sealed record Dcv2UploadRequest(
    string Name, string Mime, string FileName, ReadOnlyMemory<byte> Content,
    int Priority = 0, long TtlSec = 0, string Storage = "auto");

/// <summary>
/// Result is null when NotModified is true, because a 304 carries no list to parse.
/// </summary>
public sealed record Dcv2ListResponse(bool NotModified, Dcv2ListResult Result);
