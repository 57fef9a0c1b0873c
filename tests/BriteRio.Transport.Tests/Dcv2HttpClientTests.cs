using System.Net;
using System.Security.Cryptography;
using System.Text;
using BriteRio.Dcv2;
using LedDisplay;

namespace BriteRio.Transport.Tests;

// The stand-in display serves on 127.0.0.1:80, where Dcv2HttpClient finds it: these tests stay in one class.
public class Dcv2HttpClientTests
{
    private const string Host = "127.0.0.1";

    /// <summary>
    /// Keeps only the most recent value reported, so the asserts see the last progress figure
    /// rather than a sum.
    /// </summary>
    private sealed class LastReport : IProgress<long>
    {
        public long Value { get; private set; }
        public void Report(long value) => Value = value;
    }

    private static async Task<Dcv2UploadResult> UploadAsync(Dcv2HttpClient client, byte[] bytes, string storage = "auto", LastReport? progress = null)
    {
        var result = await client.UploadAsync(Host, new Dcv2UploadRequest("clip", "image/jpeg", "clip.jpg", bytes, 1, 60, storage), progress);
        Assert.True(result.IsSuccess);
        return result.Value!;
    }

    [Fact]
    public async Task Library_RoundTrip()
    {
        // Capacities are 8 KB raw (8192 bytes) and 4 KB SD (4096 bytes). They are small enough
        // that the 3000-byte SD upload at the end overflows: 2048 + 3000 = 5048 > 4096, which
        // gives 507.
        await using var display = ContentApi.Build(["--raw-assets-kb", "8", "--sdcard-kb", "4"]);
        await display.StartAsync();
        using var client = new Dcv2HttpClient();
        var rawBytes = Enumerable.Repeat((byte)1, 3000).ToArray();
        var sdBytes = Enumerable.Repeat((byte)2, 2048).ToArray();

        var rawProgress = new LastReport();
        var sdProgress = new LastReport();
        var raw = await UploadAsync(client, rawBytes, progress: rawProgress);
        var sd = await UploadAsync(client, sdBytes, "sdcard", sdProgress);
        // Progress is expected to end at the full byte count of each upload.
        Assert.Equal(3000, rawProgress.Value);
        Assert.Equal(2048, sdProgress.Value);
        Assert.False(raw.Duplicate);

        var list = (await client.ListAsync(Host, null)).Value!;
        Assert.Equal(2, list.Result.Count);
        Assert.Equal([raw.Id, sd.Id], list.Result.Items.Select(i => i.Id));
        Assert.Equal(32, list.Result.Etag.Length);
        Assert.True((await client.ListAsync(Host, list.Result.Etag)).Value!.NotModified);

        var meta = (await client.GetMetaAsync(Host, raw.Id)).Value!;
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(rawBytes)), meta.Sha256);
        Assert.Equal((3000L, 1, 60L), (meta.Size, meta.Priority, meta.TtlSec));

        Assert.Equal(raw.Id, (await client.VerifyAsync(Host, meta.Sha256, 3000)).Value);
        var unknown = await client.VerifyAsync(Host, new string('0', 64), 3000);
        Assert.True(unknown.IsSuccess);
        Assert.Null(unknown.Value);

        var again = await UploadAsync(client, rawBytes);
        Assert.True(again.Duplicate);
        Assert.Equal(raw.Id, again.Id);

        var stats = (await client.GetStatsAsync(Host)).Value!;
        // used_kb rounds up: (3000 + 1023) / 1024 = 3 and (2048 + 1023) / 1024 = 2.
        Assert.Equal(3, stats.RawAssets.UsedKb);
        Assert.Equal(2, stats.SdCard.UsedKb);

        Assert.True((await client.PreviewAsync(Host, raw.Id)).IsSuccess);
        Assert.True((await client.DeleteAsync(Host, raw.Id)).IsSuccess);
        var gone = await client.GetMetaAsync(Host, raw.Id);
        Assert.False(gone.IsSuccess);
        Assert.Equal((404, "not_found"), (gone.Error!.StatusCode, gone.Error.Code));

        // Runs after the delete, which freed only raw space. new byte[3000] is all zeros, a digest
        // unlike the others, so it is not taken as a duplicate and reaches the SD capacity check.
        var full = await client.UploadAsync(Host, new Dcv2UploadRequest("big", "video/mp4", "big.mp4", new byte[3000], Storage: "sdcard"));
        Assert.True(full.Error!.IsStorageExhausted);
    }

    [Fact]
    public async Task Schedule_RoundTrip()
    {
        await using var display = ContentApi.Build([]);
        await display.StartAsync();
        using var client = new Dcv2HttpClient();
        var first = await UploadAsync(client, [1, 2, 3]);
        var second = await UploadAsync(client, [4, 5, 6]);

        // The first item gives no priority, which comes back as 0 below.
        var applied = await client.PostScheduleAsync(Host, new Dcv2ScheduleRequest(
            [new Dcv2ScheduleItem(first.Id, 5000), new Dcv2ScheduleItem(second.Id, 12000, Priority: 3)]));
        Assert.Equal(2, applied.Value!.Applied);

        var schedule = (await client.GetScheduleAsync(Host)).Value!;
        Assert.Equal(
            [new Dcv2ScheduleEntry(0, first.Id, 0, 5000), new Dcv2ScheduleEntry(1, second.Id, 3, 12000)],
            schedule.Items);

        Assert.True((await client.DeleteScheduleAsync(Host)).IsSuccess);
        Assert.Empty((await client.GetScheduleAsync(Host)).Value!.Items);
    }
}

public class Dcv2HttpClientErrorTests
{
    private sealed class Answering(Func<HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(answer());
    }

    /// <summary>
    /// Every request through this client returns what answer gives, or throws what it throws.
    /// </summary>
    private static Dcv2HttpClient Answered(Func<HttpResponseMessage> answer) => new(new HttpClient(new Answering(answer)), true);

    private static HttpResponseMessage Json(HttpStatusCode status, string json) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    [Fact]
    public async Task ErrorPaths()
    {
        using var switching = Answered(() =>
        {
            var response = Json(HttpStatusCode.ServiceUnavailable, "{\"error\":\"store_switching\"}");
            response.Headers.RetryAfter = new(TimeSpan.FromSeconds(7));
            return response;
        });
        // A 503 with store_switching and a Retry-After of 7 s is expected to read as a transient,
        // retriable error whose delay comes from the header.
        var error = (await switching.GetStatsAsync("display")).Error!;
        Assert.True(error.IsStoreSwitching);
        Assert.True(error.IsRetriableTransient);
        Assert.Equal(TimeSpan.FromSeconds(7), error.RetryDelay);

        // The handler throws as on a refused connection. The result is expected to report
        // TransportFailed rather than let the exception out.
        using var unreachable = Answered(() => throw new HttpRequestException("Connection refused"));
        Assert.True((await unreachable.GetStatsAsync("display")).TransportFailed);

        // Neither value is a 32-digit hex ETag: the first has 8 characters, and the second has 32
        // but ends in g. Both are expected to come back as an empty ETag.
        foreach (var etag in new[] { "0123abcd", "0123456789abcdef0123456789abcdeg" })
        {
            using var client = Answered(() => Json(HttpStatusCode.OK, $"{{\"items\":[],\"count\":0,\"etag\":\"{etag}\"}}"));
            Assert.Equal(string.Empty, (await client.ListAsync("display", null)).Value!.Result.Etag);
        }
    }
}
