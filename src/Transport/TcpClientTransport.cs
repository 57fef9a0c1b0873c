/*
 * Implements ITransport as an outgoing TCP connection to ConnectionInfo.Host and Port.
 * ConnectAsync and the lazy EnsureConnectedAsync run the same connect loop; each attempt replaces
 * the old client and is bounded by a 3-second timeout linked to the caller's token. Sends and
 * request-reply calls take the single-slot lock, reconnect when the socket no longer reports
 * connected, then write and flush. For replies, reading continues until a frame ending, a closed
 * stream, a full buffer or the timeout.
 */
using System.Net.Sockets;

namespace BriteRio.Transport;

public sealed class TcpClientTransport : ITransport
{
    private readonly SemaphoreSlim _lock = new(1, 1);
    private TcpClient? _client;
    private NetworkStream? _stream;
    private ConnectionInfo? _connectionInfo;
    private bool _disposed;
    /// <summary>
    /// At 1, each connect loop makes a single attempt and the attempt &lt; MaxAutoReconnectAttempts
    /// - 1 check is false, so ReconnectDelayMs is never waited.
    /// </summary>
    private const int MaxAutoReconnectAttempts = 1;
    private const int ReconnectDelayMs = 500;
    private const int ConnectTimeoutMs = 3000;

    /// <summary>
    /// TcpClient.Connected reflects the last socket operation, so a peer that has gone away can
    /// still read as connected until the next read or write.
    /// </summary>
    public bool IsConnected => _client?.Connected ?? false;
    public TransportType Type => TransportType.TcpClient;

    public async Task ConnectAsync(ConnectionInfo info, CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        ArgumentException.ThrowIfNullOrWhiteSpace(info.Host, "Host");

        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The settings are stored before connecting, so after a failed attempt later sends can
            // still retry through EnsureConnectedAsync.
            _connectionInfo = info;
            Exception? lastEx = null;
            for (var attempt = 0; attempt < MaxAutoReconnectAttempts; attempt++)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    // Disposes any earlier stream and client, so each attempt starts with a fresh
                    // TcpClient.
                    await CloseInternalAsync().ConfigureAwait(false);
                    _client = new TcpClient();
                    // The linked source ends the attempt after ConnectTimeoutMs or on the caller's
                    // cancellation, whichever comes first.
                    using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    connectCts.CancelAfter(TimeSpan.FromMilliseconds(ConnectTimeoutMs));
                    await _client.ConnectAsync(info.Host, info.Port, connectCts.Token).ConfigureAwait(false);
                    _stream = _client.GetStream();
                    return;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    lastEx = ex;
                    if (attempt < MaxAutoReconnectAttempts - 1)
                    {
                        await Task.Delay(ReconnectDelayMs, ct).ConfigureAwait(false);
                    }
                }
            }

            // Once every attempt has failed, the last error is wrapped as
            // TransportNotReachedException.
            throw new TransportNotReachedException("연결 실패", lastEx!);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task DisconnectAsync()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            await CloseInternalAsync().ConfigureAwait(false);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task SendAsync(byte[] data, CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Called directly, so the missing-ConnectAsync InvalidOperationException reaches the
            // caller as is, whereas SendAndReceiveAsync wraps it.
            await EnsureConnectedAsync(ct).ConfigureAwait(false);
            await _stream!.WriteAsync(data, ct).ConfigureAwait(false);
            await _stream.FlushAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<byte[]> SendAndReceiveAsync(byte[] data, TimeSpan timeout, CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await ConnectOrThrowNotReachedAsync(ct).ConfigureAwait(false);
            await _stream!.WriteAsync(data, ct).ConfigureAwait(false);
            await _stream.FlushAsync(ct).ConfigureAwait(false);
            return await ReceiveFrameAsync(timeout, ct).ConfigureAwait(false);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Passes through cancellation and an existing TransportNotReachedException unchanged, and
    /// wraps any other error with the host and port.
    /// </summary>
    private async Task ConnectOrThrowNotReachedAsync(CancellationToken ct)
    {
        try
        {
            await EnsureConnectedAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (TransportNotReachedException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new TransportNotReachedException(
                $"TCP {_connectionInfo?.Host}:{_connectionInfo?.Port} 연결 실패 — 명령이 전송되지 못함: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Reads into a 4096-byte buffer under a timeout linked to the caller's token. It stops when
    /// the bytes so far end a frame of either kind, when a read returns 0 because the peer closed,
    /// or when the buffer fills. All bytes read are returned without trimming to the last frame. A
    /// timeout is swallowed and yields whatever arrived, possibly an empty array; the caller's own
    /// cancellation propagates.
    /// </summary>
    private async Task<byte[]> ReceiveFrameAsync(TimeSpan timeout, CancellationToken ct)
    {
        var buffer = new byte[4096];
        int offset = 0;
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(timeout);

        try
        {
            while (!timeoutCts.Token.IsCancellationRequested)
            {
                var read = await _stream!.ReadAsync(buffer.AsMemory(offset, buffer.Length - offset), timeoutCts.Token).ConfigureAwait(false);
                if (read == 0)
                {
                    break;
                }

                offset += read;

                if (BriteRio.Codec.DleFramer.IsFrameComplete(buffer.AsSpan(0, offset), offset) || 
                    (offset >= 4 && buffer[offset - 2] == 0x21 && buffer[offset - 1] == 0x5D) ||
                    offset >= buffer.Length)
                {
                    break;
                }
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
        }

        if (offset > 0)
        {
            var result = new byte[offset];
            Buffer.BlockCopy(buffer, 0, result, 0, offset);
            return result;
        }

        return Array.Empty<byte>();
    }

    /// <summary>
    /// Returns at once when the client reports connected and a stream exists; otherwise it
    /// reconnects with the same loop as ConnectAsync.
    /// </summary>
    private async Task EnsureConnectedAsync(CancellationToken ct)
    {
        if ((_client?.Connected ?? false) && _stream is not null)
        {
            return;
        }

        if (_connectionInfo is null)
        {
            throw new InvalidOperationException("ConnectAsync를 먼저 호출하십시오.");
        }

        Exception? lastEx = null;
        for (var attempt = 0; attempt < MaxAutoReconnectAttempts; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                await CloseInternalAsync().ConfigureAwait(false);
                _client = new TcpClient();
                using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                connectCts.CancelAfter(TimeSpan.FromMilliseconds(ConnectTimeoutMs));
                await _client.ConnectAsync(_connectionInfo.Host, _connectionInfo.Port, connectCts.Token).ConfigureAwait(false);
                _stream = _client.GetStream();
                return;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                lastEx = ex;
                if (attempt < MaxAutoReconnectAttempts - 1)
                {
                    await Task.Delay(ReconnectDelayMs, ct).ConfigureAwait(false);
                }
            }
        }

        // The fallback IOException covers the case where the loop ran no attempt and lastEx stayed
        // null.
        throw new TransportNotReachedException("재연결 실패", lastEx ?? new IOException("재연결 실패"));
    }

    /// <summary>
    /// The stream is disposed before the client, and both fields are nulled so IsConnected and
    /// EnsureConnectedAsync see no connection; it completes synchronously.
    /// </summary>
    private Task CloseInternalAsync()
    {
        _stream?.Dispose();
        _stream = null;
        if (_client is not null)
        {
            _client.Close();
            _client.Dispose();
            _client = null;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Disposes the stream, the client and the lock without first taking the lock.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _stream?.Dispose();
        _client?.Dispose();
        _lock.Dispose();
    }
}
