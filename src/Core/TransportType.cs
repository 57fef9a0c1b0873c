namespace BriteRio.Core;

/// <summary>The kind of link an <c>ITransport</c> talks over.</summary>
public enum TransportType
{
    Serial,
    Bluetooth,
    Udp,
    TcpClient,
    TcpServer,
    Mqtt,
}
