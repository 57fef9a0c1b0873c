// Stand-in for the LED display's DCv2 HTTP API, part of the display stand-in (see Program.cs).
// Keeps the content library and the playlist schedule in memory and works out every answer from what it received.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LedDisplay;

public static class ContentApi
{
    private sealed record Item(string Id, string Name, string Mime, string Sha256, byte[] Bytes, int Priority, long TtlSec, bool OnSdCard);

    private sealed record Entry(string Id, int Priority, int DurationMs);

    /// <summary>
    /// The display's HTTP API on http://127.0.0.1:80, or on the URL of --urls;
    /// --raw-assets-kb and --sdcard-kb set the capacities of the two storages.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:80");
        var rawCapacity = builder.Configuration.GetValue("raw-assets-kb", 65536L) * 1024;
        var sdCapacity = builder.Configuration.GetValue("sdcard-kb", 1048576L) * 1024;
        var app = builder.Build();

        var gate = new object();
        var items = new List<Item>();
        var nextId = 0;
        var schedule = new List<Entry>();
        var scheduleId = string.Empty;

        IResult NotFound() => Results.Json(new { error = "not_found" }, statusCode: 404);
        Item? Find(string id) => items.FirstOrDefault(i => i.Id == id);
        long Used(bool onSdCard) => items.Where(i => i.OnSdCard == onSdCard).Sum(i => (long)i.Bytes.Length);
        object Usage(bool onSdCard, long capacity) => new
        {
            used_kb = (Used(onSdCard) + 1023) / 1024,
            free_kb = (capacity - Used(onSdCard)) / 1024,
        };
        string Etag() => Convert.ToHexStringLower(MD5.HashData(
            Encoding.UTF8.GetBytes(string.Join(",", items.Select(i => i.Id + ":" + i.Sha256)))));

        app.MapPost("/api/v1/content", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            using var metadata = JsonDocument.Parse(form["metadata"].ToString());
            var meta = metadata.RootElement;
            using var body = new MemoryStream();
            await form.Files["file"]!.CopyToAsync(body);
            var bytes = body.ToArray();
            var sha256 = Convert.ToHexStringLower(SHA256.HashData(bytes));
            var onSdCard = meta.GetProperty("storage").GetString() == "sdcard";
            lock (gate)
            {
                var same = items.FirstOrDefault(i => i.Sha256 == sha256);
                if (same is not null)
                {
                    return Results.Json(new { id = same.Id, sha256, size = bytes.Length, duplicate = true });
                }
                if (Used(onSdCard) + bytes.Length > (onSdCard ? sdCapacity : rawCapacity))
                {
                    return Results.Json(new { error = "insufficient_storage" }, statusCode: 507);
                }
                var item = new Item($"c{++nextId}", meta.GetProperty("name").GetString()!, meta.GetProperty("mime").GetString()!,
                    sha256, bytes, meta.GetProperty("priority").GetInt32(), meta.GetProperty("ttl_sec").GetInt64(), onSdCard);
                items.Add(item);
                return Results.Json(new { id = item.Id, sha256, size = bytes.Length, duplicate = false });
            }
        });

        app.MapGet("/api/v1/content/list", (HttpRequest request) =>
        {
            lock (gate)
            {
                var etag = Etag();
                if (request.Headers.IfNoneMatch.ToString() == etag)
                {
                    return Results.StatusCode(304);
                }
                var list = items.Select(i => new { id = i.Id, name = i.Name, mime = i.Mime, size = i.Bytes.Length }).ToList();
                return Results.Json(new { items = list, count = list.Count, etag });
            }
        });

        app.MapGet("/api/v1/content/{id}/meta", (string id) =>
        {
            lock (gate)
            {
                return Find(id) is { } i
                    ? Results.Json(new { id = i.Id, name = i.Name, mime = i.Mime, sha256 = i.Sha256, size = i.Bytes.Length, priority = i.Priority, ttl_sec = i.TtlSec })
                    : NotFound();
            }
        });

        app.MapPost("/api/v1/content/verify", async (HttpRequest request) =>
        {
            using var doc = await JsonDocument.ParseAsync(request.Body);
            var sha256 = doc.RootElement.GetProperty("sha256").GetString();
            var size = doc.RootElement.GetProperty("size").GetInt64();
            lock (gate)
            {
                var item = items.FirstOrDefault(i => i.Sha256 == sha256 && i.Bytes.Length == size);
                return item is null ? NotFound() : Results.Json(new { exists = true, id = item.Id });
            }
        });

        app.MapDelete("/api/v1/content/{id}", (string id) =>
        {
            lock (gate)
            {
                return Find(id) is { } item && items.Remove(item) ? Results.Ok() : NotFound();
            }
        });

        app.MapPost("/api/v1/content/{id}/preview", (string id) =>
        {
            lock (gate)
            {
                return Find(id) is null ? NotFound() : Results.Ok();
            }
        });

        app.MapGet("/api/v1/content/stats", () =>
        {
            lock (gate)
            {
                return Results.Json(new
                {
                    raw_assets = Usage(false, rawCapacity),
                    sdcard = Usage(true, sdCapacity),
                    unresolved = Array.Empty<string>(),
                });
            }
        });

        app.MapPost("/api/v2/content/schedule", async (HttpRequest request) =>
        {
            using var doc = await JsonDocument.ParseAsync(request.Body);
            var posted = doc.RootElement.GetProperty("items").EnumerateArray()
                .Select(e => new Entry(e.GetProperty("id").GetString()!, e.GetProperty("priority").GetInt32(),
                    e.GetProperty("duration_sec").GetInt32() * 1000))
                .ToList();
            lock (gate)
            {
                if (posted.Any(e => Find(e.Id) is null))
                {
                    return NotFound();
                }
                schedule = posted;
                scheduleId = doc.RootElement.GetProperty("schedule_id").GetString()!;
                return Results.Json(new { applied = schedule.Count, schedule_id = scheduleId });
            }
        });

        app.MapGet("/api/v2/content/schedule", () =>
        {
            lock (gate)
            {
                var list = schedule.Select((e, index) => new { entry_idx = index, id = e.Id, priority = e.Priority, duration_ms = e.DurationMs });
                return Results.Json(new { version = 2, schedule_id = scheduleId, count = schedule.Count, items = list.ToList() });
            }
        });

        app.MapDelete("/api/v2/content/schedule", () =>
        {
            lock (gate)
            {
                schedule = [];
                scheduleId = string.Empty;
                return Results.Ok();
            }
        });

        return app;
    }
}
