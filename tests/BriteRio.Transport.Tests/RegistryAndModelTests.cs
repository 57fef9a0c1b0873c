/*
 * Three unrelated checks. TransportRegistry holds one transport per TransportType, throws
 * InvalidOperationException for a type never registered, and disposes each registered transport
 * when it is disposed. EnvelopeRequest and EnvelopeResponse are checked against JSON-RPC 2.0 text.
 * Dcv2MjpegCheck reads chroma subsampling from a JPEG's SOF0 header.
 */
using System.Text.Json;
using Belvario.LedProtocol;
using Belvario.LedProtocol.Models;
using BriteRio.Dcv2;
using BriteRio.Transport;

namespace BriteRio.Transport.Tests;

public class RegistryAndModelTests
{
    [Fact]
    public async Task Registry_HoldsTransportsByType_AndDisposesThemAll()
    {
        var tcp = new TcpClientTransport();
        var mqtt = new MqttTransport();
        var registry = new TransportRegistry();
        registry.Register(TransportType.TcpClient, tcp);
        registry.Register(TransportType.Mqtt, mqtt);

        registry.CurrentType = TransportType.Mqtt;
        Assert.Same(mqtt, registry.GetCurrent());
        Assert.Equal(TransportType.Mqtt, registry.CurrentType);
        // Only registered types can be made current, and Udp was not registered; Get fails the
        // same way for Serial.
        Assert.Throws<InvalidOperationException>(() => registry.CurrentType = TransportType.Udp);
        Assert.Throws<InvalidOperationException>(() => registry.Get(TransportType.Serial));

        registry.Dispose();
        // ObjectDisposedException from DisconnectAsync is what shows that the registry disposed
        // each transport.
        await Assert.ThrowsAsync<ObjectDisposedException>(() => tcp.DisconnectAsync());
        await Assert.ThrowsAsync<ObjectDisposedException>(() => mqtt.DisconnectAsync());
    }

    [Fact]
    public void Envelopes_SerialiseAndDeserialise()
    {
        var request = new EnvelopeRequest { Method = "power_pixel", Params = new { power = 1 }, Id = "abc-123" };
        Assert.Equal("{\"jsonrpc\":\"2.0\",\"method\":\"power_pixel\",\"params\":{\"power\":1},\"id\":\"abc-123\"}",
            JsonSerializer.Serialize(request));
        // Params and Id left null are omitted rather than written as null; jsonrpc is written in
        // both cases.
        Assert.Equal("{\"jsonrpc\":\"2.0\",\"method\":\"get_status\"}",
            JsonSerializer.Serialize(new EnvelopeRequest { Method = "get_status" }));

        var response = JsonSerializer.Deserialize<EnvelopeResponse>(
            "{\"jsonrpc\":\"2.0\",\"id\":7,\"error\":{\"code\":-32601,\"message\":\"Method not found\"}}")!;
        Assert.Null(response.Result);
        // Id is a JsonElement because a JSON-RPC id may be a number or a string; here it is the
        // number 7.
        Assert.Equal(7, response.Id!.Value.GetInt32());
        // -32601 is JSON-RPC's Method not found code and is expected to cast to MethodNotFound.
        Assert.Equal(GaltavelErrorCode.MethodNotFound, (GaltavelErrorCode)response.Error!.Code);
        Assert.Equal("Method not found", response.Error.Message);
    }

    // SOI, an APP0 segment to step over, then a baseline SOF0 with three components, the first (luma) sampled as given.
    private static byte[] Jpeg(byte lumaSampling) =>
    [
        0xFF, 0xD8, 0xFF, 0xE0, 0x00, 0x04, 0x4A, 0x46,
        0xFF, 0xC0, 0x00, 0x11, 0x08, 0x00, 0x10, 0x00, 0x10, 0x03,
        0x01, lumaSampling, 0x00, 0x02, 0x11, 0x01, 0x03, 0x11, 0x01,
    ];

    [Fact]
    public void MjpegCheck_TellsChromaFromSof()
    {
        // Luma sampling 0x22 is 2 horizontal by 2 vertical against chroma 0x11, which is 4:2:0.
        // The out value returns the luma byte.
        Assert.Equal(Dcv2MjpegCheck.Chroma.Yuvj420Ok, Dcv2MjpegCheck.Inspect(Jpeg(0x22), out var ok));
        Assert.Equal(0x22, ok);

        // 0x21 is 2 by 1, which is 4:2:2, and the check rejects it.
        Assert.Equal(Dcv2MjpegCheck.Chroma.Unsupported, Dcv2MjpegCheck.Inspect(Jpeg(0x21), out var sampling));
        Assert.Equal("4:2:2", Dcv2MjpegCheck.DescribeSubsampling(sampling));

        // There is no 0xFF 0xD8 start marker, so there is no SOF0 to read.
        Assert.Equal(Dcv2MjpegCheck.Chroma.Indeterminate, Dcv2MjpegCheck.Inspect("GIF89a"u8, out _));
    }
}
