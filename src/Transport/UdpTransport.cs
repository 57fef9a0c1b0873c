/*
 * Sends byte commands over UDP to a configured host, or to the broadcast address when no host is
 * set, and optionally waits for one reply datagram. A single semaphore serialises connect,
 * disconnect, send and send-and-receive, so a reply is read by the same call that sent its
 * request. ConnectAsync must run first; "connected" only means a bound socket exists, since UDP
 * has no session.
 */
using BriteRio.Core;
using System;
using System.Buffers;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace BriteRio.Transport
{
    public sealed class UdpTransport : ITransport, IDisposable
    {
        /// <summary>
        /// The socket always binds this fixed local port, so only one instance per machine can be
        /// connected at a time.
        /// </summary>
        private const int LocalPort = 5109;
        private readonly SemaphoreSlim _lock = new(1, 1);
        private UdpClient? _client;
        private ConnectionInfo? _connectionInfo;
        private bool _disposed;
        /// <summary>
        /// True only while a socket exists; it says nothing about whether the device is reachable.
        /// </summary>
        public bool IsConnected => _client != null;
        public TransportType Type => TransportType.Udp;
        public async Task ConnectAsync(ConnectionInfo info, CancellationToken ct = default)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            await _lock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // Reconnecting closes any previous socket first, so the fixed local port is freed
                // before it is bound again.
                CloseInternal();
                _connectionInfo = info;
                _client = new UdpClient(LocalPort);
                // Broadcast is enabled because the target falls back to the broadcast address when
                // the host is blank.
                _client.EnableBroadcast = true;
            }
            finally { _lock.Release(); }
        }
        public async Task DisconnectAsync()
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            await _lock.WaitAsync().ConfigureAwait(false);
            try { CloseInternal(); }
            finally { _lock.Release(); }
        }
        public async Task SendAsync(byte[] data, CancellationToken ct = default)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            await _lock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                EnsureConnected();
                var endpoint = GetTargetEndpoint();
                await _client!
                    .SendAsync(data, data.Length, endpoint)
                    .ConfigureAwait(false);
            }
            finally { _lock.Release(); }
        }
        /// <summary>
        /// Holds the lock across both send and receive, so a concurrent command cannot consume this
        /// command's reply.
        /// </summary>
        public async Task<byte[]> SendAndReceiveAsync(
            byte[] data,
            TimeSpan timeout,
            CancellationToken ct = default)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            await _lock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                IPEndPoint target;
                try
                {
                    EnsureConnected();
                    target = GetTargetEndpoint();
                }
                catch (Exception ex)
                {
                    // Failures before sending (no socket, or a host that is not an IP literal) are
                    // wrapped so callers know the command never left the machine; failures of the
                    // send itself propagate unwrapped.
                    throw new TransportNotReachedException(
                        $"UDP 전송 준비 실패 — 명령이 전송되지 못함: {ex.Message}", ex);
                }

                await _client!
                    .SendAsync(data, data.Length, target)
                    .ConfigureAwait(false);

                return await ReceiveAsync(timeout, ct).ConfigureAwait(false);
            }
            finally
            {
                _lock.Release();
            }
        }
        /// <summary>
        /// Returns the first datagram from any sender; a timeout yields an empty array rather than
        /// an exception, while caller cancellation still throws.
        /// </summary>
        private async Task<byte[]> ReceiveAsync(TimeSpan timeout, CancellationToken ct)
        {
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(timeout);

            try
            {
                var result = await _client!
                    .ReceiveAsync(timeoutCts.Token)
                    .ConfigureAwait(false);

                return result.Buffer;
            }
            catch (OperationCanceledException)
                when (!ct.IsCancellationRequested)
            {
                return [];
            }
        }
        private IPEndPoint GetTargetEndpoint()
        {
            // The host must be an IP literal, since IPAddress.Parse does no name lookup; a blank
            // host means 255.255.255.255.
            IPAddress address = string.IsNullOrWhiteSpace(_connectionInfo?.Host)
                ? IPAddress.Broadcast
                : IPAddress.Parse(_connectionInfo.Host);

            return new IPEndPoint(
                address,
                _connectionInfo?.Port ?? 5108);
        }
        private void EnsureConnected()
        {
            if (_client == null)
                throw new InvalidOperationException(
                    "ConnectAsync를 먼저 호출하십시오.");
        }
        private void CloseInternal()
        {
            _client?.Close();
            _client?.Dispose();
            _client = null;
        }
        /// <summary>
        /// Marks the instance disposed so later calls throw ObjectDisposedException, then releases
        /// the socket and the lock.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _client?.Dispose();
            _lock.Dispose();
        }
    }
}
