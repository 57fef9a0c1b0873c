/*
 * Wraps a device's HTTP content API, with content list, metadata, hash verify, upload, delete,
 * preview, storage stats and playlist schedule, and returns every outcome as a Dcv2Result instead
 * of throwing for HTTP errors. Each public method builds a request with BuildUri and hands it to
 * SendAsync, either directly or through SendAndParseJsonAsync, with a per-call timeout. SendAsync
 * sorts the response into success, device error (status, "error" code, Retry-After) or transport
 * failure. Lenient JSON readers turn missing or mistyped fields into empty strings, zeros or
 * defaults.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BriteRio.Dcv2
{
    public sealed class Dcv2HttpClient : IDcv2Client, IDisposable
    {
        /// <summary>
        /// Used by every call except UploadAsync; it covers the whole exchange, headers and body
        /// reading, not just the connect.
        /// </summary>
        private static readonly TimeSpan QueryTimeout = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Applied to UploadAsync only, because the file body is streamed inside this window.
        /// </summary>
        private static readonly TimeSpan UploadTimeout = TimeSpan.FromSeconds(120);

        private readonly HttpClient _http;
        /// <summary>
        /// When false the injected HttpClient belongs to the caller and Dispose leaves it open.
        /// </summary>
        private readonly bool _ownsClient;

        /// <summary>
        /// The client's own timeout is disabled, because SendAsync applies its own per-call timeout
        /// through a linked cancellation token.
        /// </summary>
        public Dcv2HttpClient() : this(new HttpClient { Timeout = Timeout.InfiniteTimeSpan }, ownsClient: true)
        {
        }

        public Dcv2HttpClient(HttpClient http, bool ownsClient = false)
        {
            _http = http;
            _ownsClient = ownsClient;
        }
        /// <summary>
        /// Conditional list fetch: a known etag is sent as If-None-Match, and a 304 reply yields
        /// NotModified true with a null Result, so the caller keeps its cached list.
        /// </summary>
        public async Task<Dcv2Result<Dcv2ListResponse>> ListAsync(
            string host, string? knownEtag, CancellationToken ct = default)
        {
            using var req = new HttpRequestMessage(HttpMethod.Get,
                BuildUri(host, "/api/v1/content/list"));
            if (!string.IsNullOrEmpty(knownEtag))
            {
                req.Headers.TryAddWithoutValidation("If-None-Match", knownEtag);
            }
            return await SendAsync(req, QueryTimeout, async (resp, token) =>
            {
                // A 304 reaches this callback only because SendAsync counts NotModified as
                // success; it has no body, so parsing is skipped.
                if (resp.StatusCode == HttpStatusCode.NotModified)
                {
                    return new Dcv2ListResponse(NotModified: true, Result: null);
                }
                await using var stream = await resp.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
                using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: token).ConfigureAwait(false);
                return new Dcv2ListResponse(false, ParseList(doc.RootElement));
            }, ct).ConfigureAwait(false);
        }
        public Task<Dcv2Result<Dcv2Meta>> GetMetaAsync(
            string host, string id, CancellationToken ct = default)
        {
            var req = new HttpRequestMessage(HttpMethod.Get,
                BuildUri(host, "/api/v1/content/" + id + "/meta"));
            return SendAndParseJsonAsync(req, QueryTimeout, ParseMeta, ct);
        }
        /// <summary>
        /// Asks the device whether content with this hash and size already exists; the result value
        /// is the existing id, or null when it does not.
        /// </summary>
        public async Task<Dcv2Result<string>> VerifyAsync(
            string host, string sha256, long size, CancellationToken ct = default)
        {
            var body = JsonSerializer.Serialize(new { sha256, size });
            using var req = new HttpRequestMessage(HttpMethod.Post,
                BuildUri(host, "/api/v1/content/verify"))
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json")
            };
            return await SendAsync(req, QueryTimeout, async (resp, token) =>
            {
                // With treatNotFoundAsSuccess a 404 is a successful "not present" answer, not a
                // Dcv2Error.
                if (resp.StatusCode == HttpStatusCode.NotFound)
                {
                    return null;
                }
                await using var stream = await resp.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
                using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: token).ConfigureAwait(false);
                var root = doc.RootElement;
                // The id is returned only when "exists" is literally JSON true and an "id"
                // property is present; any other shape also means null.
                return (root.TryGetProperty("exists", out var ex) && ex.ValueKind == JsonValueKind.True
                    && root.TryGetProperty("id", out var idEl))
                    ? idEl.GetString()
                    : null;
            }, ct, treatNotFoundAsSuccess: true).ConfigureAwait(false);
        }
        /// <summary>
        /// Sends a multipart body with a JSON "metadata" part followed by a "file" part whose bytes
        /// are streamed in chunks, so progress receives the running total of bytes written.
        /// </summary>
        public async Task<Dcv2Result<Dcv2UploadResult>> UploadAsync(
            string host, Dcv2UploadRequest request,
            IProgress<long>? progress = null, CancellationToken ct = default)
        {
            var metaJson = JsonSerializer.Serialize(new
            {
                name = request.Name,
                mime = request.Mime,
                priority = request.Priority,
                ttl_sec = request.TtlSec,
                storage = request.Storage
            });

            using var multipart = new MultipartFormDataContent();
            var metaPart = new StringContent(metaJson, Encoding.UTF8, "application/json");
            multipart.Add(metaPart, "metadata");

            var filePart = new ProgressByteArrayContent(request.Content, progress);
            // The file part carries the request's MIME type, the same value that also goes into
            // the metadata JSON.
            filePart.Headers.ContentType = new MediaTypeHeaderValue(request.Mime);
            multipart.Add(filePart, "file", request.FileName);

            using var req = new HttpRequestMessage(HttpMethod.Post,
                BuildUri(host, "/api/v1/content")) { Content = multipart };

            return await SendAndParseJsonAsync(req, UploadTimeout, ParseUpload, ct).ConfigureAwait(false);
        }
        public Task<Dcv2Result<bool>> DeleteAsync(
            string host, string id, CancellationToken ct = default)
        {
            var req = new HttpRequestMessage(HttpMethod.Delete,
                BuildUri(host, "/api/v1/content/" + id));
            // Any success status counts as deleted; the body is never read.
            return SendAsync(req, QueryTimeout,
                (_, _) => Task.FromResult(true), ct);
        }
        public Task<Dcv2Result<bool>> PreviewAsync(
            string host, string id, CancellationToken ct = default)
        {
            var req = new HttpRequestMessage(HttpMethod.Post,
                BuildUri(host, "/api/v1/content/" + id + "/preview"));
            return SendAsync(req, QueryTimeout,
                (_, _) => Task.FromResult(true), ct);
        }
        public Task<Dcv2Result<Dcv2Stats>> GetStatsAsync(
            string host, CancellationToken ct = default)
        {
            var req = new HttpRequestMessage(HttpMethod.Get,
                BuildUri(host, "/api/v1/content/stats"));
            return SendAndParseJsonAsync(req, QueryTimeout, ParseStats, ct);
        }
        public async Task<Dcv2Result<Dcv2ScheduleApplyResult>> PostScheduleAsync(
            string host, Dcv2ScheduleRequest request, CancellationToken ct = default)
        {
            // The playlist JSON comes from Dcv2ScheduleBuilder and is posted to the v2 schedule
            // endpoint, unlike the v1 content endpoints.
            var json = Dcv2ScheduleBuilder.BuildPlaylistJson(request.Items);
            using var req = new HttpRequestMessage(HttpMethod.Post,
                BuildUri(host, "/api/v2/content/schedule"))
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json")
            };
            return await SendAndParseJsonAsync(
                req, QueryTimeout, ParseScheduleApply, ct).ConfigureAwait(false);
        }
        public Task<Dcv2Result<Dcv2ScheduleGetResult>> GetScheduleAsync(
            string host, CancellationToken ct = default)
        {
            var req = new HttpRequestMessage(HttpMethod.Get,
                BuildUri(host, "/api/v2/content/schedule"));
            return SendAndParseJsonAsync(req, QueryTimeout, ParseScheduleGet, ct);
        }
        public Task<Dcv2Result<bool>> DeleteScheduleAsync(
            string host, CancellationToken ct = default)
        {
            var req = new HttpRequestMessage(HttpMethod.Delete,
                BuildUri(host, "/api/v2/content/schedule"));
            return SendAsync(req, QueryTimeout,
                (_, _) => Task.FromResult(true), ct);
        }
        /// <summary>
        /// Shared success path for endpoints whose whole reply is a JSON document; a malformed body
        /// raises JsonException, which SendAsync turns into a transport result.
        /// </summary>
        private Task<Dcv2Result<T>> SendAndParseJsonAsync<T>(
            HttpRequestMessage req, TimeSpan timeout,
            Func<JsonElement, T> parse, CancellationToken ct)
        {
            return SendAsync(req, timeout, async (resp, token) =>
            {
                await using var stream = await resp.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
                using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: token).ConfigureAwait(false);
                return parse(doc.RootElement);
            }, ct);
        }
        /// <summary>
        /// Central send path: the caller's token is linked with a timeout, and the response is read
        /// with ResponseHeadersRead, so onSuccess streams the body under the same timeout and the
        /// response is disposed only after onSuccess finishes.
        /// </summary>
        private async Task<Dcv2Result<T>> SendAsync<T>(
            HttpRequestMessage req,
            TimeSpan timeout,
            Func<HttpResponseMessage, CancellationToken, Task<T>> onSuccess,
            CancellationToken ct,
            bool treatNotFoundAsSuccess = false)
        {
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(timeout);
            try
            {
                using var resp = await _http
                    .SendAsync(req, HttpCompletionOption.ResponseHeadersRead, timeoutCts.Token)
                    .ConfigureAwait(false);

                // 304 is not in the 2xx range checked by IsSuccessStatusCode, so it is accepted
                // explicitly; 404 only when the caller opts in.
                bool success = resp.IsSuccessStatusCode
                    || resp.StatusCode == HttpStatusCode.NotModified
                    || (treatNotFoundAsSuccess && resp.StatusCode == HttpStatusCode.NotFound);

                if (!success)
                {
                    // The error body is read best-effort; an empty code means the device sent no
                    // usable "error" string.
                    var code = await ReadErrorCodeAsync(resp, timeoutCts.Token).ConfigureAwait(false);
                    int? retryAfter = ReadRetryAfterSeconds(resp);
                    return Dcv2Result<T>.Failure(
                        new Dcv2Error((int)resp.StatusCode, code, retryAfter));
                }

                var value = await onSuccess(resp, timeoutCts.Token).ConfigureAwait(false);
                return Dcv2Result<T>.Success(value);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (OperationCanceledException)
            {
                // With the 5 s query timeout the message reads "timeout 5s".
                return Dcv2Result<T>.Transport(
                    $"timeout {timeout.TotalSeconds:0}s");
            }
            catch (HttpRequestException ex)
            {
                return Dcv2Result<T>.Transport(ex.Message);
            }
            catch (JsonException ex)
            {
                return Dcv2Result<T>.Transport($"invalid json: {ex.Message}");
            }
        }
        /// <summary>
        /// Extracts the "error" string from an error reply; an empty body, non-JSON text, or a read
        /// failure all give an empty string.
        /// </summary>
        private static async Task<string> ReadErrorCodeAsync(
            HttpResponseMessage resp, CancellationToken ct)
        {
            try
            {
                var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(body))
                {
                    return string.Empty;
                }

                using var doc = JsonDocument.Parse(body);
                return doc.RootElement.TryGetProperty("error", out var err)
                    ? err.GetString() ?? string.Empty
                    : string.Empty;
            }
            catch (JsonException)
            {
                return string.Empty;
            }
            catch (HttpRequestException)
            {
                return string.Empty;
            }
        }
        /// <summary>
        /// Only the delta-seconds form of Retry-After is used, truncated to whole seconds; the
        /// HTTP-date form gives null.
        /// </summary>
        private static int? ReadRetryAfterSeconds(HttpResponseMessage resp)
        {
            var value = resp.Headers.RetryAfter?.Delta;
            return value.HasValue ? (int)value.Value.TotalSeconds : null;
        }
        private static Uri BuildUri(string host, string path)
        {
            var withoutPort = (host ?? string.Empty).Trim();
            int colonIndex = withoutPort.IndexOf(':');
            if (colonIndex >= 0)
            {
                withoutPort = withoutPort.Substring(0, colonIndex);
            }
            return new Uri($"http://{withoutPort}{path}");
        }
        /// <summary>
        /// Missing or non-array "items" gives an empty list; "count" falls back to the number of
        /// parsed items, e.g. three items and no count gives Count 3.
        /// </summary>
        internal static Dcv2ListResult ParseList(JsonElement root)
        {
            var items = new List<Dcv2Item>();
            if (root.TryGetProperty("items", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var el in arr.EnumerateArray())
                {
                    items.Add(new Dcv2Item(
                        Id: GetString(el, "id"),
                        Name: GetString(el, "name"),
                        Mime: GetString(el, "mime"),
                        Size: GetInt64(el, "size") ?? 0,
                        ContentClass: (int)(GetInt64(el, "content_class") ?? 0)));
                }
            }

            return new Dcv2ListResult(
                Items: items,
                Count: (int)(GetInt64(root, "count") ?? items.Count),
                Etag: SanitizeEtag(GetString(root, "etag")));
        }

        // etag 화이트리스트: 앞 32자가 모두 hex 문자일 때만 그 32자를 돌려주고,
        // 짧거나 hex 외의 문자가 섞이면 빈 문자열을 돌려준다.
        internal static string SanitizeEtag(string raw)
        {
            if (raw.Length < 32)
            {
                return string.Empty;
            }

            // Example: a 40-character hex etag keeps its first 32 characters; "abc" or a
            // 32-character string containing 'g' yields an empty string.
            var candidate = raw.Substring(0, 32);
            foreach (char c in candidate)
            {
                bool valid = (c >= '0' && c <= '9')
                          || (c >= 'a' && c <= 'f')
                          || (c >= 'A' && c <= 'F');
                if (!valid)
                {
                    return string.Empty;
                }
            }

            return candidate;
        }
        /// <summary>
        /// Every numeric field defaults to 0 and every string field to empty when absent or of the
        /// wrong JSON type.
        /// </summary>
        internal static Dcv2Meta ParseMeta(JsonElement root) => new(
            Id: GetString(root, "id"),
            Name: GetString(root, "name"),
            Mime: GetString(root, "mime"),
            Sha256: GetString(root, "sha256"),
            Size: GetInt64(root, "size") ?? 0,
            ContentClass: (int)(GetInt64(root, "content_class") ?? 0),
            Priority: (int)(GetInt64(root, "priority") ?? 0),
            TtlSec: GetInt64(root, "ttl_sec") ?? 0);
        internal static Dcv2UploadResult ParseUpload(JsonElement root)
        {
            bool duplicate = root.TryGetProperty("duplicate", out var dup)
                && dup.ValueKind == JsonValueKind.True;
            return new Dcv2UploadResult(
                Id: GetString(root, "id"),
                Sha256: root.TryGetProperty("sha256", out var sh) ? sh.GetString() : null,
                Size: GetInt64(root, "size") ?? 0,
                Duplicate: duplicate);
        }
        internal static Dcv2Stats ParseStats(JsonElement root) => new(
            RawAssets: ParseUsage(root, "raw_assets"),
            SdCard: ParseUsage(root, "sdcard"),
            Unresolved: ParseUnresolved(root));
        /// <summary>
        /// Returns null when the section is missing, not an object, or has neither used_kb nor
        /// free_kb; if only one is present the other becomes 0.
        /// </summary>
        private static Dcv2StorageUsage? ParseUsage(JsonElement root, string name)
        {
            if (!root.TryGetProperty(name, out var sub) || sub.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            var used = GetInt64(sub, "used_kb");
            var free = GetInt64(sub, "free_kb");
            return (used == null && free == null)
                ? null
                : new Dcv2StorageUsage(used ?? 0, free ?? 0);
        }
        /// <summary>
        /// Non-string entries and empty strings are skipped, so the list holds only usable ids.
        /// </summary>
        private static IReadOnlyList<string> ParseUnresolved(JsonElement root)
        {
            if (!root.TryGetProperty("unresolved", out var arr) || arr.ValueKind != JsonValueKind.Array)
            {
                return Array.Empty<string>();
            }

            var result = new List<string>();
            foreach (var el in arr.EnumerateArray())
            {
                if (el.ValueKind == JsonValueKind.String)
                {
                    var s = el.GetString();
                    if (!string.IsNullOrEmpty(s))
                    {
                        result.Add(s);
                    }
                }
            }

            return result;
        }
        internal static Dcv2ScheduleApplyResult ParseScheduleApply(JsonElement root) => new(
            Applied: (int)(GetInt64(root, "applied") ?? 0),
            ScheduleId: GetString(root, "schedule_id"));

        internal static Dcv2ScheduleGetResult ParseScheduleGet(JsonElement root)
        {
            var items = new List<Dcv2ScheduleEntry>();
            if (root.TryGetProperty("items", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var el in arr.EnumerateArray())
                {
                    items.Add(new Dcv2ScheduleEntry(
                        EntryIdx: (int)(GetInt64(el, "entry_idx") ?? 0),
                        Id: GetString(el, "id"),
                        Priority: (int)(GetInt64(el, "priority") ?? 0),
                        DurationMs: (int)(GetInt64(el, "duration_ms") ?? 0)));
                }
            }

            return new Dcv2ScheduleGetResult(
                Version: (int)(GetInt64(root, "version") ?? 2),
                ScheduleId: GetString(root, "schedule_id"),
                Count: (int)(GetInt64(root, "count") ?? items.Count),
                Items: items);
        }
        private static string GetString(JsonElement el, string name)
            => el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() ?? string.Empty
                : string.Empty;

        /// <summary>
        /// Accepts numbers and numeric strings: 12 gives 12, 12.7 truncates to 12 through the
        /// double path, "42" gives 42, and "x", null or a missing property gives null.
        /// </summary>
        private static long? GetInt64(JsonElement el, string name)
        {
            if (!el.TryGetProperty(name, out var v))
            {
                return null;
            }
            switch (v.ValueKind)
            {
                case JsonValueKind.Number:
                    return v.TryGetInt64(out var l) ? l : (long)v.GetDouble();

                case JsonValueKind.String:
                    return long.TryParse(v.GetString(), out var s) ? s : null;

                default:
                    return null;
            }
        }

        /// <summary>
        /// Disposes the HttpClient only when this instance created or was given ownership of it.
        /// </summary>
        public void Dispose()
        {
            if (_ownsClient)
            {
                _http.Dispose();
            }
        }
    }
}
