/*
 * Runs SerialTransport and BluetoothTransport against a real pseudo-terminal pair made by socat,
 * with the test playing the display on the far end. Each test builds its own PtyPair. AnswerAsync
 * is started before the transport sends, and awaited after the exchanges so that its failures
 * reach the test. The serial theories run once with KeepOpen on and once with it off.
 */
using System.Diagnostics;
using System.Text;
using BriteRio.Transport;

namespace BriteRio.Transport.Tests;

// A socat pseudo-terminal pair stands in for the serial link: the transport opens A, the display B.
// The modem-line ioctls that SerialTransport makes are answered by stubs/ptylines (LD_PRELOAD, see .runsettings).
public sealed class PtyPair : IDisposable
{
    private readonly Process _socat;
    private readonly string _dir = Directory.CreateTempSubdirectory("pty").FullName;

    public string TransportEnd => Path.Combine(_dir, "A");
    public string DisplayEnd => Path.Combine(_dir, "B");

    /// <summary>
    /// socat makes the links once it has started, so this waits until both exist, polling every 50
    /// ms for at most 100 rounds (5 s).
    /// </summary>
    public PtyPair()
    {
        _socat = Process.Start("socat", $"pty,raw,echo=0,link={TransportEnd} pty,raw,echo=0,link={DisplayEnd}");
        for (var i = 0; i < 100 && !(File.Exists(TransportEnd) && File.Exists(DisplayEnd)); i++)
        {
            Thread.Sleep(50);
        }
    }

    // The display: for each command in turn, reads it and writes what is given, in one piece.
    public Task AnswerAsync(params byte[][] replies) => Task.Run(() =>
    {
        // A buffer size of 1 turns off FileStream buffering, so each Write goes straight to the
        // pty.
        using var display = new FileStream(DisplayEnd, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
        var buffer = new byte[256];
        foreach (var reply in replies)
        {
            // Waits for at least one byte of the command; the command's content is not checked.
            display.ReadAtLeast(buffer, 1);
            display.Write(reply);
            display.Flush();
        }
    });

    public void Dispose()
    {
        // socat is killed and waited for before the directory holding its links is deleted.
        _socat.Kill();
        _socat.WaitForExit();
        _socat.Dispose();
        Directory.Delete(_dir, true);
    }
}

public class SerialTransportTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(3);

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Serial_ReturnsOnlyTheLastCompleteFrame(bool keepOpen)
    {
        using var pty = new PtyPair();
        // Inside this frame 0x10 0x10 is one stuffed data byte, so the 0x02 after it starts no new
        // frame; all eight bytes are the reply.
        byte[] dleReply = [0x10, 0x02, 0x06, 0x10, 0x10, 0x02, 0x10, 0x03];
        // stray bytes, an older frame, then the reply
        var display = pty.AnswerAsync("~\r\n![0000!]![0001OK!]"u8.ToArray(), [0x7E, 0x10, 0x02, 0x07, 0x10, 0x03, .. dleReply]);

        // Each reply is written in one piece, so the transport sees the older data and the reply
        // together. It is expected to keep only the last complete one.
        using var transport = new SerialTransport();
        await transport.ConnectAsync(new ConnectionInfo { PortName = pty.TransportEnd, KeepOpen = keepOpen });
        var ascii = await transport.SendAndReceiveAsync("![0001!]"u8.ToArray(), Timeout);
        var dle = await transport.SendAndReceiveAsync([0x10, 0x02, 0x01, 0x10, 0x03], Timeout);
        await display;

        Assert.Equal("![0001OK!]", Encoding.ASCII.GetString(ascii));
        Assert.Equal(dleReply, dle);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Serial_AfterDisconnect_IsNotConnectedAndDoesNotReopen(bool keepOpen)
    {
        using var pty = new PtyPair();
        using var transport = new SerialTransport();
        await transport.ConnectAsync(new ConnectionInfo { PortName = pty.TransportEnd, KeepOpen = keepOpen });
        await transport.DisconnectAsync();

        Assert.False(transport.IsConnected);
        // After DisconnectAsync a send is expected to fail with TransportNotReachedException
        // rather than open the port again.
        await Assert.ThrowsAsync<TransportNotReachedException>(() => transport.SendAsync("![0001!]"u8.ToArray()));
    }

    [Fact]
    public async Task Serial_NoPortName_OrNoSuchPort()
    {
        using var transport = new SerialTransport();
        // A ConnectionInfo with no PortName is rejected at connect.
        await Assert.ThrowsAsync<ArgumentException>(() => transport.ConnectAsync(new ConnectionInfo()));

        // A missing device raises no error at connect; the failure shows only on the first
        // exchange.
        await transport.ConnectAsync(new ConnectionInfo { PortName = "/dev/no-such-tty" });
        await Assert.ThrowsAsync<TransportNotReachedException>(() =>
            transport.SendAndReceiveAsync("![0001!]"u8.ToArray(), Timeout));
    }

    [Fact]
    public async Task Bluetooth_GetsReplyEndingInBang()
    {
        using var pty = new PtyPair();
        var display = pty.AnswerAsync("![0002OK!]"u8.ToArray());

        using var transport = new BluetoothTransport();
        await transport.ConnectAsync(new ConnectionInfo { PortName = pty.TransportEnd });
        var reply = await transport.SendAndReceiveAsync("![0002!]"u8.ToArray(), Timeout);
        await display;

        // Only the end is checked, so bytes before the reply do not fail the test.
        Assert.EndsWith("![0002OK!]", Encoding.ASCII.GetString(reply));
    }
}
