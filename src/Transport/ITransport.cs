using BriteRio.Core;

namespace BriteRio.Transport;

/// <summary>
/// Generic transport interface — the transport layer is protocol-agnostic.
/// </summary>
public interface ITransport : IDisposable
{
    /// <summary>Sends <paramref name="data"/> without waiting for a reply.</summary>
    Task SendAsync(byte[] data, CancellationToken ct = default);

    /// <summary>Sends <paramref name="data"/> and waits up to <paramref name="timeout"/> for a response.</summary>
    Task<byte[]> SendAndReceiveAsync(byte[] data, TimeSpan timeout, CancellationToken ct = default);

    Task ConnectAsync(ConnectionInfo info, CancellationToken ct = default);
    /// <summary>
    /// Takes no cancellation token, unlike the other async members.
    /// </summary>
    Task DisconnectAsync();

    bool IsConnected { get; }
    /// <summary>
    /// Lets callers tell transports apart without knowing the concrete class.
    /// </summary>
    TransportType Type { get; }
}
