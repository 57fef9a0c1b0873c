/*
 * Sends and receives ASCII frames over a serial port opened from a ConnectionInfo, such as a
 * Bluetooth virtual COM port. ConnectAsync must run first, because it creates the SerialPort that
 * the other methods use. One semaphore serializes connect, disconnect and both send methods.
 * SendAndReceiveAsync clears stale input, writes the request, then polls ReceiveAsciiFrameAsync
 * until a frame ends in "!]" or the timeout passes.
 */
using System.IO.Ports;

namespace BriteRio.Transport;

/// <summary>
/// COM 포트(RFCOMM) 기반 Bluetooth SPP 전송 계층.
///
/// <para>
/// <b>통신 방식</b>: ASCII [GT]/[H] 프로토콜. 응답 프레임은 <c>!]</c>로 끝난다.
/// </para>
///
/// <para>
/// <b>참고</b>: Bluetooth 어댑터를 페어링한 뒤 OS가 가상 COM 포트를
/// 할당하면 <c>COM{N}</c> 형태로 열 수 있다. 실제 포트 번호는 사용자가
/// Windows 장치 관리자에서 확인해야 한다.
/// </para>
/// </summary>
public sealed class BluetoothTransport : ITransport
{
    #region Fields

    /// <summary>
    /// Only one holder at a time, so another write cannot slip in between a request and the reading
    /// of its reply.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    private SerialPort? _port;
    private ConnectionInfo? _connectionInfo;
    private bool _disposed;

    #endregion

    #region Properties

    /// <inheritdoc />
    public bool IsConnected => _port?.IsOpen == true;

    /// <inheritdoc />
    public TransportType Type => TransportType.Bluetooth;

    #endregion

    #region ITransport Connection

    /// <inheritdoc />
    public async Task ConnectAsync(ConnectionInfo info, CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        ArgumentException.ThrowIfNullOrWhiteSpace(info.PortName, nameof(info.PortName));

        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_port is { IsOpen: true })
                _port.Close();

            _connectionInfo = info;

            _port = new SerialPort
            {
                PortName = info.PortName,
                BaudRate = info.BaudRate,
                DataBits = info.DataBits,
                Parity = Parity.None,
                StopBits = StopBits.One,
                ReadTimeout = info.ResponseLatencyMs,
                WriteTimeout = info.ResponseLatencyMs,
            };

            _port.Open();
            // Drops bytes left in the driver buffers, so the first reply is not mixed with earlier
            // traffic.
            _port.DiscardInBuffer();
            _port.DiscardOutBuffer();
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <inheritdoc />
    public async Task DisconnectAsync()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_port?.IsOpen == true)
            {
                _port.DiscardInBuffer();
                _port.DiscardOutBuffer();
                _port.Close();
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    #endregion

    #region ITransport Communication

    /// <inheritdoc />
    public async Task SendAsync(byte[] data, CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            EnsureOpen(ct);
            _port!.Write(data, 0, data.Length);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <inheritdoc />
    public async Task<byte[]> SendAndReceiveAsync(byte[] data, TimeSpan timeout, CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            EnsureOpen(ct);
            // Clears input before writing, so a late reply to an earlier command is not read as
            // this command's reply.
            _port!.DiscardInBuffer();
            _port.Write(data, 0, data.Length);

            return await ReceiveAsciiFrameAsync(timeout, ct).ConfigureAwait(false);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// ASCII 프레임 수신.
    /// <c>!]</c> 종료 문자열까지 수신하여 하나의 ASCII 응답 프레임을 반환한다.
    /// 시간 초과 시 그때까지 받은 데이터를 반환한다.
    /// </summary>
    private async Task<byte[]> ReceiveAsciiFrameAsync(TimeSpan timeout, CancellationToken ct)
    {
        var buffer = new byte[4096];
        var offset = 0;
        var deadline = DateTime.UtcNow + timeout;

        while (DateTime.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();

            if (_port!.BytesToRead > 0)
            {
                // Reads only what has arrived, capped by the space left in the 4096-byte buffer.
                int bytesRead = _port.Read(buffer, offset, Math.Min(_port.BytesToRead, buffer.Length - offset));
                offset += bytesRead;

                // "!]"로 종료
                if (offset >= 4 && buffer[offset - 2] == '!' && buffer[offset - 1] == ']')
                {
                    var result = new byte[offset];
                    Buffer.BlockCopy(buffer, 0, result, 0, offset);
                    return result;
                }

                // When the buffer is full and has no terminator, polling stops and the partial
                // data is returned below.
                if (offset >= buffer.Length)
                    break;

                continue;
            }

            // Waits 10 ms when no bytes are waiting. Cancelling the token throws here or at the
            // check at the top of the loop.
            await Task.Delay(10, ct).ConfigureAwait(false);
        }

        // On timeout the caller gets the unterminated bytes, or an empty array if nothing arrived,
        // so it must check the length and terminator itself.
        if (offset > 0)
        {
            var partial = new byte[offset];
            Buffer.BlockCopy(buffer, 0, partial, 0, offset);
            return partial;
        }

        return [];
    }

    #endregion

    #region Helpers

    private void EnsureOpen(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (_port is null)
            throw new InvalidOperationException("ConnectAsync를 먼저 호출하십시오.");
        // Reopens a port that is closed, for example after DisconnectAsync, using the settings
        // from the last ConnectAsync.
        if (!_port.IsOpen)
            _port.Open();
    }

    #endregion

    #region IDisposable

    /// <inheritdoc />
    public void Dispose()
    {
        // Later calls return at once. Errors from Close are swallowed so that the port and
        // semaphore are still disposed.
        if (_disposed) return;
        _disposed = true;

        if (_port?.IsOpen == true)
        {
            try { _port.Close(); } catch { }
        }
        _port?.Dispose();
        _lock.Dispose();
    }

    #endregion
}
