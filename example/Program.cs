// BriteRio.Transport example: sends one command to a display over any transport, or lists its DCv2 content library.
//   dotnet run --project example -- <serial|bluetooth|tcpclient|tcpserver|udp|mqtt> <target> [frame]
//   dotnet run --project example -- dcv2 <host>
using System.Text;
using BriteRio.Core;
using BriteRio.Dcv2;
using BriteRio.Transport;

// Either lists a DCv2 host's content library and storage usage, or sends one frame to a display
// over a transport chosen by name and prints the reply. In transport mode, the target is split at
// its last colon into host and port, and each transport type has its own default port. The program
// exits with 2 on bad usage, 1 on failure and 0 on success.
if (args.Length < 2)
{
    Console.Error.WriteLine("usage: <serial|bluetooth|tcpclient|tcpserver|udp|mqtt> <target> [frame] | dcv2 <host>");
    return 2;
}

if (args[0] == "dcv2")
{
    using var dcv2 = new Dcv2HttpClient();
    var list = await dcv2.ListAsync(args[1], null);
    var stats = await dcv2.GetStatsAsync(args[1]);
    // Both requests have already run, so the error line reports the detail of each, even when only
    // one failed.
    if (!list.IsSuccess || !stats.IsSuccess)
    {
        Console.Error.WriteLine($"DCv2 failed: {list.FailureDetail ?? list.Error?.Code} {stats.FailureDetail ?? stats.Error?.Code}");
        return 1;
    }
    Console.WriteLine($"{list.Value!.Result.Count} items, etag {list.Value.Result.Etag}");
    foreach (var item in list.Value.Result.Items)
    {
        Console.WriteLine($"  {item.Id} {item.Name} {item.Mime} {item.Size} bytes");
    }
    var usage = stats.Value!;
    Console.WriteLine($"raw assets: {usage.RawAssets?.UsedKb} KB used, {usage.RawAssets?.FreeKb} KB free");
    Console.WriteLine($"sd card: {usage.SdCard?.UsedKb} KB used, {usage.SdCard?.FreeKb} KB free");
    return 0;
}

using var registry = new TransportRegistry();
registry.Register(TransportType.Serial, new SerialTransport());
registry.Register(TransportType.Bluetooth, new BluetoothTransport());
registry.Register(TransportType.TcpClient, new TcpClientTransport());
registry.Register(TransportType.TcpServer, new TcpServerTransport());
registry.Register(TransportType.Udp, new UdpTransport());
registry.Register(TransportType.Mqtt, new MqttTransport());
// Enum.Parse throws on an unknown name; ignoreCase lets "tcpclient" match TcpClient.
registry.CurrentType = Enum.Parse<TransportType>(args[0], ignoreCase: true);

var target = args[1];
var colon = target.LastIndexOf(':');
var host = colon < 0 ? target : target[..colon];
int PortOr(int defaultPort) => colon < 0 ? defaultPort : int.Parse(target[(colon + 1)..]);
// The discard arm is reached only by Mqtt, since every other type has its own arm.
var info = registry.CurrentType switch
{
    TransportType.Serial or TransportType.Bluetooth => new ConnectionInfo { PortName = target },
    TransportType.TcpClient or TransportType.Udp => new ConnectionInfo { Host = host, Port = PortOr(5000) },
    TransportType.TcpServer => new ConnectionInfo { Port = int.Parse(target) },
    _ => new ConnectionInfo { MqttBroker = host, MqttPort = PortOr(1883) },
};

var frameText = args.Length > 2 ? args[2] : "![0001!]";
// Text starting "1002" (DLE STX) is read as hex, so it must hold an even number of hex digits; any
// other text is sent as ASCII bytes.
var frame = frameText.StartsWith("1002") ? Convert.FromHexString(frameText) : Encoding.ASCII.GetBytes(frameText);

var transport = registry.GetCurrent();
try
{
    await transport.ConnectAsync(info);
    var reply = await transport.SendAndReceiveAsync(frame, TimeSpan.FromSeconds(3));
    // The reply prints as text only when every byte is printable ASCII; an empty reply prints an
    // empty line.
    Console.WriteLine(reply.All(b => b is >= 0x20 and < 0x7F) ? Encoding.ASCII.GetString(reply) : Convert.ToHexString(reply));
    await transport.DisconnectAsync();
}
catch (TransportNotReachedException ex)
{
    Console.Error.WriteLine(ex.Message);
    return 1;
}
return 0;
