/*
 * Checks UdpTransport against a loopback UdpClient that plays the display. One test has the client
 * answer the datagram and checks both what arrived and the reply. The other never answers and
 * expects an empty result once the timeout passes.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using BriteRio.Transport;

namespace BriteRio.Transport.Tests;

// UdpTransport binds local port 5109: its tests stay in this one class, so they never run at once.
public class UdpTransportTests
{
    [Fact]
    public async Task ReplyDatagramComesBack()
    {
        // Binding to port 0 lets the OS pick a free port, which is read back so the transport can
        // connect to it.
        using var display = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var port = ((IPEndPoint)display.Client.LocalEndPoint!).Port;
        var answer = Task.Run(async () =>
        {
            var received = await display.ReceiveAsync();
            // The reply goes to the sender's endpoint from the received datagram, so it reaches
            // the transport's own socket.
            await display.SendAsync(Encoding.ASCII.GetBytes("![0003OK!]"), received.RemoteEndPoint);
            return Encoding.ASCII.GetString(received.Buffer);
        });

        using var transport = new UdpTransport();
        await transport.ConnectAsync(new ConnectionInfo { Host = "127.0.0.1", Port = port });
        var reply = await transport.SendAndReceiveAsync(Encoding.ASCII.GetBytes("![0003!]"), TimeSpan.FromSeconds(3));

        Assert.Equal("![0003!]", await answer);
        Assert.Equal("![0003OK!]", Encoding.ASCII.GetString(reply));
    }

    [Fact]
    public async Task NoReply_EmptyAfterTimeout()
    {
        using var silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var port = ((IPEndPoint)silent.Client.LocalEndPoint!).Port;

        using var transport = new UdpTransport();
        await transport.ConnectAsync(new ConnectionInfo { Host = "127.0.0.1", Port = port });
        // The silent client never reads or sends, so the short timeout is what ends the wait.
        var reply = await transport.SendAndReceiveAsync(Encoding.ASCII.GetBytes("![0003!]"), TimeSpan.FromMilliseconds(200));

        // The timeout gives back an empty reply and does not throw.
        Assert.Empty(reply);
    }
}
