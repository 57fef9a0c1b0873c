// The display stand-in's command faces (see Program.cs): each answers a received frame by sending that frame back,
// as the display's reply, and prints one line for it.
using System.Buffers;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MQTTnet;

namespace LedDisplay;

public static class CommandFaces
{
    private const int CommandPort = 5000;

    /// <summary>
    /// TCP and UDP on port 5000 always; --connect host:port connects out to a TCP server transport,
    /// --serial path answers on a pty, --mqtt broker[:port] answers through an MQTT broker.
    /// </summary>
    public static void Start(IConfiguration options, CancellationToken stop)
    {
        _ = ListenTcpAsync(stop);
        _ = AnswerUdpAsync(stop);
        if (options["connect"] is { } connect)
        {
            _ = ConnectOutAsync(connect, stop);
        }
        if (options["serial"] is { } serial)
        {
            _ = Task.Factory.StartNew(() => AnswerSerial(serial), TaskCreationOptions.LongRunning);
        }
        if (options["mqtt"] is { } mqtt)
        {
            _ = AnswerMqttAsync(mqtt, stop);
        }
    }

    private static void Answered(string face, byte[] frame) =>
        Console.WriteLine($"{face}: {(frame.All(b => b is >= 0x20 and < 0x7F) ? Encoding.ASCII.GetString(frame) : Convert.ToHexString(frame))}");

    private static (string Host, int Port) HostAndPort(string target, int defaultPort)
    {
        var colon = target.LastIndexOf(':');
        return colon < 0 ? (target, defaultPort) : (target[..colon], int.Parse(target[(colon + 1)..]));
    }

    private static async Task AnswerStreamAsync(Stream stream, string face, CancellationToken stop)
    {
        var buffer = new byte[4096];
        int read;
        while ((read = await stream.ReadAsync(buffer, stop)) > 0)
        {
            var frame = buffer[..read];
            await stream.WriteAsync(frame, stop);
            Answered(face, frame);
        }
    }

    private static async Task ListenTcpAsync(CancellationToken stop)
    {
        var listener = new TcpListener(IPAddress.Loopback, CommandPort);
        listener.Start();
        while (!stop.IsCancellationRequested)
        {
            var client = await listener.AcceptTcpClientAsync(stop);
            _ = Task.Run(async () =>
            {
                using (client)
                {
                    await AnswerStreamAsync(client.GetStream(), "tcp", stop);
                }
            });
        }
    }

    private static async Task AnswerUdpAsync(CancellationToken stop)
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, CommandPort));
        while (!stop.IsCancellationRequested)
        {
            var received = await udp.ReceiveAsync(stop);
            await udp.SendAsync(received.Buffer, received.RemoteEndPoint, stop);
            Answered("udp", received.Buffer);
        }
    }

    // Connects out to a TcpServerTransport, trying again until it listens, and again after each connection ends.
    private static async Task ConnectOutAsync(string target, CancellationToken stop)
    {
        var (host, port) = HostAndPort(target, CommandPort);
        while (!stop.IsCancellationRequested)
        {
            try
            {
                using var client = new TcpClient();
                await client.ConnectAsync(host, port, stop);
                await AnswerStreamAsync(client.GetStream(), "tcp-connect", stop);
            }
            catch (SocketException)
            {
            }
            await Task.Delay(500, stop);
        }
    }

    private static void AnswerSerial(string path)
    {
        using var port = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
        var buffer = new byte[4096];
        int read;
        while ((read = port.Read(buffer)) > 0)
        {
            var frame = buffer[..read];
            port.Write(frame);
            port.Flush();
            Answered("serial", frame);
        }
    }

    // Subscribes to the request topics and sends each payload back on the reply topic: /db_sch_r for /db_sch, else /db_msg_r.
    private static async Task AnswerMqttAsync(string broker, CancellationToken stop)
    {
        var (host, port) = HostAndPort(broker, 1883);
        var client = new MqttClientFactory().CreateMqttClient();
        client.ApplicationMessageReceivedAsync += async e =>
        {
            var topic = e.ApplicationMessage.Topic;
            var payload = e.ApplicationMessage.Payload.ToArray();
            await client.PublishAsync(new MqttApplicationMessageBuilder()
                .WithTopic(topic == "/db_sch" ? "/db_sch_r" : "/db_msg_r")
                .WithPayload(payload)
                .Build(), stop);
            Console.WriteLine($"mqtt {topic}: {Encoding.UTF8.GetString(payload)}");
        };
        await client.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer(host, port).Build(), stop);
        await client.SubscribeAsync(new MqttClientSubscribeOptionsBuilder()
            .WithTopicFilter("/db_msg").WithTopicFilter("/db_set").WithTopicFilter("/db_sch").Build(), stop);
    }
}
