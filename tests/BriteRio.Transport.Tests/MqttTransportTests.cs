/*
 * Runs an MQTTnet broker in process on a free port, with a second client playing the display. The
 * display logs each request as its topic plus payload and publishes the same payload on the
 * matching reply topic. MqttTransport sends three commands one after another, so the log order is
 * fixed. The test checks that each reply comes back as the raw bytes sent. It also checks that
 * requests went out as JSON: the ASCII command under db_asc and the DLE frame as hex under db_hex.
 */
using System.Buffers;
using System.Text;
using BriteRio.Transport;
using MQTTnet;
using MQTTnet.Server;

namespace BriteRio.Transport.Tests;

public class MqttTransportTests
{
    [Fact]
    public async Task CommandsGoOutAsJson_RepliesComeBackDecoded()
    {
        var port = TcpTransportTests.FreePort();
        using var broker = new MqttServerFactory().CreateMqttServer(
            new MqttServerOptionsBuilder().WithDefaultEndpoint().WithDefaultEndpointPort(port).Build());
        await broker.StartAsync();

        // The display: records what came on which topic and sends the same payload back on the reply topic.
        var seen = new List<string>();
        using var display = new MqttClientFactory().CreateMqttClient();
        display.ApplicationMessageReceivedAsync += async e =>
        {
            var topic = e.ApplicationMessage.Topic;
            var payload = e.ApplicationMessage.Payload.ToArray();
            // The handler may run on a thread other than the asserts' thread, hence the lock.
            lock (seen) seen.Add(topic + " " + Encoding.UTF8.GetString(payload));
            await display.PublishAsync(new MqttApplicationMessageBuilder()
                .WithTopic(topic == MqttTopics.Schedule ? MqttTopics.ScheduleResponse : MqttTopics.MessageResponse)
                .WithPayload(payload).Build());
        };
        await display.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", port).Build());
        await display.SubscribeAsync(new MqttClientSubscribeOptionsBuilder()
            .WithTopicFilter(MqttTopics.Message).WithTopicFilter(MqttTopics.Schedule).Build());

        using var transport = new MqttTransport();
        await transport.ConnectAsync(new ConnectionInfo { MqttBroker = "127.0.0.1", MqttPort = port });
        var timeout = TimeSpan.FromSeconds(3);
        var ascii = await transport.SendAndReceiveAsync(Encoding.ASCII.GetBytes("![0004!]"), timeout);
        // Holds a stuffed DLE (0x10 0x10) and travels as the hex 10021010051003.
        byte[] frame = [0x10, 0x02, 0x10, 0x10, 0x05, 0x10, 0x03];
        var binary = await transport.SendAndReceiveAsync(frame, timeout);
        // Switching the publish topic sends the next command to the schedule topic, so the display
        // answers on ScheduleResponse.
        transport.CurrentPublishTopic = MqttTopics.Schedule;
        var scheduled = await transport.SendAndReceiveAsync(Encoding.ASCII.GetBytes("![0005!]"), timeout);

        Assert.Equal("![0004!]", Encoding.ASCII.GetString(ascii));
        Assert.Equal(frame, binary);
        Assert.Equal("![0005!]", Encoding.ASCII.GetString(scheduled));
        Assert.Equal(
            ["/db_msg {\"db_asc\":\"![0004!]\"}", "/db_msg {\"db_hex\":\"10021010051003\"}", "/db_sch {\"db_asc\":\"![0005!]\"}"],
            seen);
    }
}
