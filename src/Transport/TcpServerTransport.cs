/*
 * Implements ITransport as a TCP listener on ConnectionInfo.Port that serves one peer at a time.
 * ConnectAsync restarts the listener and waits ten times ResponseLatencyMs for a first peer. If
 * that wait times out, it returns normally with the listener still running, and a later send
 * accepts a peer through EnsureClientAsync. Each operation takes the single-slot lock, and replies
 * are read until a frame ending, a closed stream, a full buffer or the timeout.
 */
using System.Net;
using System.Net.Sockets;

namespace BriteRio.Transport;

public sealed class TcpServerTransport : ITransport
{
    private readonly SemaphoreSlim _lock = new(1, 1);
    private TcpListener? _listener;
    private TcpClient? _client;
    private NetworkStream? _stream;
    private ConnectionInfo? _connectionInfo;
    /// <summary>
    /// Linked to the token passed to ConnectAsync; it parents only the accept wait there and is
    /// cancelled when the listener is closed.
    /// </summary>
    private CancellationTokenSource? _listenerCts;
    private bool _disposed;

    public bool IsConnected => _client?.Connected ?? false;
    public TransportType Type => TransportType.TcpServer;

    public async Task ConnectAsync(ConnectionInfo info, CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await CloseInternalAsync().ConfigureAwait(false);
            _connectionInfo = info;
            _listenerCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            _listener = new TcpListener(IPAddress.Any, info.Port);
            // A backlog of 1 lets at most one pending connection queue while no accept is waiting.
            _listener.Start(1);

            using var acceptCts = CancellationTokenSource.CreateLinkedTokenSource(_listenerCts.Token);
            // Example: a ResponseLatencyMs of 500 gives a 5000 ms wait for the first peer.
            acceptCts.CancelAfter(TimeSpan.FromMilliseconds(info.ResponseLatencyMs * 10));
            _client = await _listener.AcceptTcpClientAsync(acceptCts.Token).ConfigureAwait(false);
            _stream = _client.GetStream();
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return;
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
            // A timed-out accept reaches the caller here as OperationCanceledException, whereas
            // SendAndReceiveAsync turns it into TransportNotReachedException.
            await EnsureClientAsync(ct).ConfigureAwait(false);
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
            await EnsureClientOrThrowNotReachedAsync(ct).ConfigureAwait(false);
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
    /// The caller's cancellation propagates; an accept timeout is reported as no peer connected on
    /// the port; any other error, including a missing ConnectAsync, also becomes
    /// TransportNotReachedException.
    /// </summary>
    private async Task EnsureClientOrThrowNotReachedAsync(CancellationToken ct)
    {
        try
        {
            await EnsureClientAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (OperationCanceledException ex)
        {
            throw new TransportNotReachedException(
                $"TCP 서버 포트 {_connectionInfo?.Port} 클라이언트 미접속 — 명령이 전송되지 못함: {ex.Message}", ex);
        }
        catch (Exception ex)
        {
            throw new TransportNotReachedException(
                "TCP 서버 전송 준비 실패 — 명령이 전송되지 못함: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Reads into a 4096-byte buffer until the bytes so far end in either frame ending, the peer
    /// closes, the buffer fills or the timeout passes. It returns all bytes read, or an empty
    /// array; only the caller's own cancellation escapes.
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
    /// Keeps the current peer while it reports connected. Otherwise it drops that peer and accepts
    /// a new one on the existing listener, waiting ResponseLatencyMs or, with no stored settings,
    /// 5000 ms; this is one tenth of the first wait in ConnectAsync.
    /// </summary>
    private async Task EnsureClientAsync(CancellationToken ct)
    {
        if ((_client?.Connected ?? false) && _stream is not null)
        {
            return;
        }

        _stream?.Dispose();
        _stream = null;
        _client?.Dispose();
        _client = null;

        // With no listener there is nothing to accept on, which is the state before ConnectAsync
        // and after DisconnectAsync.
        if (_listener is null)
        {
            throw new InvalidOperationException("ConnectAsync를 먼저 호출하십시오.");
        }

        using var acceptCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        acceptCts.CancelAfter(TimeSpan.FromMilliseconds(_connectionInfo?.ResponseLatencyMs ?? 5000));
        _client = await _listener.AcceptTcpClientAsync(acceptCts.Token).ConfigureAwait(false);
        _stream = _client.GetStream();
    }

    /// <summary>
    /// Cancels the accept source, closes the peer and stops the listening socket; a Stop failure is
    /// ignored, so the field is always cleared.
    /// </summary>
    private Task CloseInternalAsync()
    {
        _listenerCts?.Cancel();
        _listenerCts?.Dispose();
        _listenerCts = null;
        _stream?.Dispose();
        _stream = null;
        _client?.Close();
        _client?.Dispose();
        _client = null;
        if (_listener is not null)
        {
            try
            {
                _listener.Stop();
            }
            catch
            {
            }
            _listener = null;
        }

        return Task.CompletedTask;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _listenerCts?.Cancel();
        _listenerCts?.Dispose();
        _stream?.Dispose();
        _client?.Dispose();
        try
        {
            _listener?.Stop();
        }
        catch
        {
        }
        _lock.Dispose();
    }
}
