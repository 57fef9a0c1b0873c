/*
 * Defines the client contract for a display's DCv2 API, covering content listing, inspection,
 * verification, upload, deletion and preview, plus stats and schedule setting, reading and
 * clearing, with each call addressed by a host string. Every operation returns a Dcv2Result, which
 * separates three outcomes: a success carrying a value, an API failure carrying a Dcv2Error, and a
 * transport failure carrying only a text detail. Callers check IsSuccess first, then
 * TransportFailed, to know whether Error or FailureDetail holds the reason.
 */
namespace BriteRio.Dcv2;

/// <summary>
/// Client interface for the DCv2 API.
/// The host string identifies the target display.
/// </summary>
public interface IDcv2Client
{
    // ── List ──────────────────────────────────────────────────────────────────
    Task<Dcv2Result<Dcv2ListResponse>> ListAsync(
        string host, string? knownEtag, CancellationToken ct = default);

    // ── Show one ──────────────────────────────────────────────────────────────
    Task<Dcv2Result<Dcv2Meta>> GetMetaAsync(
        string host, string id, CancellationToken ct = default);

    // ── Verify ────────────────────────────────────────────────────────────────
    Task<Dcv2Result<string>> VerifyAsync(
        string host, string sha256, long size, CancellationToken ct = default);

    // ── Upload ────────────────────────────────────────────────────────────────
    Task<Dcv2Result<Dcv2UploadResult>> UploadAsync(
        string host, Dcv2UploadRequest request,
        IProgress<long>? progress = null, CancellationToken ct = default);

    // ── Delete ────────────────────────────────────────────────────────────────
    Task<Dcv2Result<bool>> DeleteAsync(
        string host, string id, CancellationToken ct = default);

    // ── Preview ───────────────────────────────────────────────────────────────
    Task<Dcv2Result<bool>> PreviewAsync(
        string host, string id, CancellationToken ct = default);

    // ── Stats ─────────────────────────────────────────────────────────────────
    Task<Dcv2Result<Dcv2Stats>> GetStatsAsync(
        string host, CancellationToken ct = default);

    // ── Schedule (POST) ───────────────────────────────────────────────────────
    Task<Dcv2Result<Dcv2ScheduleApplyResult>> PostScheduleAsync(
        string host, Dcv2ScheduleRequest request, CancellationToken ct = default);

    // ── Schedule (GET) ────────────────────────────────────────────────────────
    Task<Dcv2Result<Dcv2ScheduleGetResult>> GetScheduleAsync(
        string host, CancellationToken ct = default);

    // ── Schedule (DELETE) ─────────────────────────────────────────────────────
    Task<Dcv2Result<bool>> DeleteScheduleAsync(
        string host, CancellationToken ct = default);
}

/// <summary>Result wrapper. Use <see cref="IsSuccess"/> / <see cref="Value"/> / <see cref="Error"/>.</summary>
public sealed record Dcv2Result<T>
{
    /// <summary>
    /// Private so that only the three factories below can build a result, which keeps the flags and
    /// payload fields in one of three consistent combinations.
    /// </summary>
    private Dcv2Result() { }

    /// <summary>
    /// False for both kinds of failure, so this alone cannot tell an API error from a transport
    /// failure.
    /// </summary>
    public bool IsSuccess { get; private init; }
    public T? Value { get; private init; }
    public Dcv2Error? Error { get; private init; }
    /// <summary>
    /// Set only by Transport. In that case Error stays null, so checking only Error would miss this
    /// failure.
    /// </summary>
    public bool TransportFailed { get; private init; }
    public string? FailureDetail { get; private init; }

    public static Dcv2Result<T> Success(T value) =>
        new() { IsSuccess = true, Value = value };

    public static Dcv2Result<T> Failure(Dcv2Error error) =>
        new() { IsSuccess = false, Error = error };

    /// <summary>
    /// Value and Error are left at their defaults here. Only the detail string describes what went
    /// wrong.
    /// </summary>
    public static Dcv2Result<T> Transport(string detail) =>
        new() { IsSuccess = false, TransportFailed = true, FailureDetail = detail };
}
