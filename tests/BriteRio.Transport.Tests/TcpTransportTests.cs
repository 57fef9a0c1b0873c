/*
 * Runs the TCP transports over loopback against a display played by the test. TcpClientTransport
 * connects out to a listener; TcpServerTransport listens and the test connects in. FreePort, also
 * used by MqttTransportTests, gets a port from the OS by binding port 0, then stops the listener
 * and returns the port's number. AnswerAsync plays the display's side of one exchange.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using BriteRio.Transport;

namespace BriteRio.Transport.Tests;

public class TcpTransportTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(3);

    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    // The display: reads one command, then writes the reply in the pieces given, a pause between them.
    private static async Task AnswerAsync(Stream stream, params byte[][] pieces)
    {
        var buffer = new byte[256];
        await stream.ReadAtLeastAsync(buffer, 1);
        foreach (var piece in pieces)
        {
            await stream.WriteAsync(piece);
            // The pause gives the transport time to read each piece on its own, so it must treat
            // the reply as incomplete and keep reading.
            await Task.Delay(150);
        }
    }

    [Fact]
    public async Task TcpClient_GetsAsciiReply_AndWholeDleFrameSentInPieces()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var display = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            await AnswerAsync(stream, Encoding.ASCII.GetBytes("![0001OK!]"));
            // a stuffed 0x10 followed by 0x03 ends no frame
            await AnswerAsync(stream, [0x10, 0x02, 0x06, 0x10, 0x10, 0x03], [0x08, 0x10, 0x03]);
        });

        using var transport = new TcpClientTransport();
        await transport.ConnectAsync(new ConnectionInfo { Host = "127.0.0.1", Port = port });
        var ascii = await transport.SendAndReceiveAsync(Encoding.ASCII.GetBytes("![0001!]"), Timeout);
        // The first piece, 10 02 06 10 10 03, ends in a stuffed 0x10 0x10 and then 0x03, which is
        // data. Only 08 10 03 in the second piece closes the frame, so all 9 bytes come back as
        // one reply.
        var dle = await transport.SendAndReceiveAsync([0x10, 0x02, 0x01, 0x10, 0x03], Timeout);
        await display;
        listener.Stop();

        Assert.Equal("![0001OK!]", Encoding.ASCII.GetString(ascii));
        Assert.Equal(new byte[] { 0x10, 0x02, 0x06, 0x10, 0x10, 0x03, 0x08, 0x10, 0x03 }, dle);
    }

    [Fact]
    public async Task TcpClient_NobodyListening_NotReached()
    {
        using var transport = new TcpClientTransport();
        // Nobody listens on the port FreePort returns, so the client transport is expected to fail
        // in ConnectAsync itself.
        await Assert.ThrowsAsync<TransportNotReachedException>(() =>
            transport.ConnectAsync(new ConnectionInfo { Host = "127.0.0.1", Port = FreePort() }));
    }

    [Fact]
    public async Task TcpServer_DisplayConnects_ExchangeWorks()
    {
        var port = FreePort();
        using var transport = new TcpServerTransport();
        // Left unawaited while the display connects below.
        var connect = transport.ConnectAsync(new ConnectionInfo { Port = port });
        using var display = new TcpClient();
        // Connecting is retried every 50 ms because the transport's side may not accept
        // connections yet.
        while (!display.Connected)
        {
            try { await display.ConnectAsync(IPAddress.Loopback, port); }
            catch (SocketException) { await Task.Delay(50); }
        }
        await connect;
        // The answer is started before the send so the display is already reading when the command
        // arrives.
        var answer = AnswerAsync(display.GetStream(), Encoding.ASCII.GetBytes("![0002OK!]"));

        var reply = await transport.SendAndReceiveAsync(Encoding.ASCII.GetBytes("![0002!]"), Timeout);
        await answer;

        Assert.True(transport.IsConnected);
        Assert.Equal("![0002OK!]", Encoding.ASCII.GetString(reply));
    }

    [Fact]
    public async Task TcpServer_NoDisplayConnects_NotReached()
    {
        using var transport = new TcpServerTransport();
        // ConnectAsync returns even though no display ever connects; the failure comes only when
        // sending.
        await transport.ConnectAsync(new ConnectionInfo { Port = FreePort(), ResponseLatencyMs = 100 });

        await Assert.ThrowsAsync<TransportNotReachedException>(() =>
            transport.SendAndReceiveAsync(Encoding.ASCII.GetBytes("![0002!]"), Timeout));
    }
}
