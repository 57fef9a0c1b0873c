/*
 * Implements ITransport over a serial port in one of two modes, chosen by ConnectionInfo.KeepOpen.
 * When KeepOpen is set, ConnectAsync opens a SerialPort that stays open across calls. Otherwise
 * ConnectAsync only stores the settings, and each SendAsync or SendAndReceiveAsync opens the port
 * through EnsureOpenAsync and closes it again in CloseAndReleasePort. Every public operation first
 * takes the single-slot semaphore, so only one caller at a time touches _port and _connectionInfo.
 * Replies are collected by polling BytesToRead until a frame ending is seen or a deadline passes,
 * and are then trimmed to the last complete frame of either of two byte framings.
 */
using System.IO.Ports;
using BriteRio.Codec;

namespace BriteRio.Transport;

public sealed class SerialTransport : ITransport
{
    /// <summary>
    /// Single-permit lock that serialises connect, disconnect and I/O; it is released in finally
    /// blocks, so a failed open or write cannot leave it held.
    /// </summary>
    private readonly SemaphoreSlim _portLock = new(1, 1);
    private SerialPort? _port;
    private ConnectionInfo? _connectionInfo;
    private bool _disposed;

    /// <summary>
    /// Reports connected once settings are stored; in open-per-call mode no port has to be open,
    /// while in KeepOpen mode the port must actually be open.
    /// </summary>
    public bool IsConnected => _connectionInfo is not null && (!_connectionInfo.KeepOpen || (_port?.IsOpen ?? false));
    public TransportType Type => TransportType.Serial;

    public async Task ConnectAsync(ConnectionInfo info, CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        ArgumentException.ThrowIfNullOrWhiteSpace(info.PortName, "PortName");

        await _portLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Any earlier port is closed and dropped before the new settings are stored, so
            // reconnecting with other settings does not leave the old handle open.
            if (_port?.IsOpen ?? false)
            {
                _port.Close();
            }
            _port?.Dispose();
            _port = null;
            // The settings are stored before the open attempt, so if Open throws they remain and
            // later sends retry the open through EnsureOpenAsync.
            _connectionInfo = info;
            if (info.KeepOpen)
            {
                _port = new SerialPort
                {
                    PortName = info.PortName,
                    BaudRate = info.BaudRate,
                    DataBits = info.DataBits,
                    Parity = Parity.None,
                    StopBits = StopBits.One,
                    ReadTimeout = info.ResponseLatencyMs,
                    WriteTimeout = info.ResponseLatencyMs,
                    DtrEnable = true,
                    RtsEnable = true
                };
                _port.Open();
                // Bytes left over from before this connection are thrown away, so the first reply
                // read is not mixed with old data.
                _port.DiscardInBuffer();
                _port.DiscardOutBuffer();
            }
        }
        finally
        {
            _portLock.Release();
        }
    }

    public async Task DisconnectAsync()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        await _portLock.WaitAsync().ConfigureAwait(false);
        try
        {
            // Each discard and the stream dispose are wrapped separately, so one failing step does
            // not skip Close or the field reset below.
            if (_port?.IsOpen ?? false)
            {
                try
                {
                    _port.DiscardInBuffer();
                }
                catch
                {
                }
                try
                {
                    _port.DiscardOutBuffer();
                }
                catch
                {
                }
                try
                {
                    _port.BaseStream?.Dispose();
                }
                catch
                {
                }
                _port.Close();
            }
            _port?.Dispose();
            _port = null;
            _connectionInfo = null;
        }
        finally
        {
            _portLock.Release();
        }
        // Runs after the lock is released; the calling thread blocks until a full collection and
        // all pending finalizers have finished.
        GC.Collect();
        GC.WaitForPendingFinalizers();
    }

    public async Task SendAsync(byte[] data, CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        await _portLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Opens the port if needed; an open failure surfaces as TransportNotReachedException
            // before anything is written.
            await OpenOrThrowNotReachedAsync(ct).ConfigureAwait(false);
            _port!.Write(data, 0, data.Length);
        }
        finally
        {
            // Runs even if Write throws; in open-per-call mode it closes and drops the port before
            // the lock is released, so the next call starts with a fresh open.
            CloseAndReleasePort();
            _portLock.Release();
        }
    }

    public async Task<byte[]> SendAndReceiveAsync(byte[] data, TimeSpan timeout, CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        await _portLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await OpenOrThrowNotReachedAsync(ct).ConfigureAwait(false);
            // Input is discarded before writing, so only bytes that arrive after this command
            // count toward the reply.
            _port!.DiscardInBuffer();
            _port.Write(data, 0, data.Length);
            return await ReceiveFrameAsync(data, timeout, ct).ConfigureAwait(false);
        }
        finally
        {
            CloseAndReleasePort();
            _portLock.Release();
        }
    }

    /// <summary>
    /// Cancellation passes through unchanged; any other open failure, including the
    /// missing-ConnectAsync InvalidOperationException, becomes TransportNotReachedException
    /// carrying the port name and the original exception.
    /// </summary>
    private async Task OpenOrThrowNotReachedAsync(CancellationToken ct)
    {
        try
        {
            await EnsureOpenAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new TransportNotReachedException(
                $"시리얼 포트 '{_connectionInfo?.PortName}' 열기 실패 — 명령이 전송되지 못함: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Polls every 10 ms until the deadline and appends available bytes to a 4096-byte buffer.
    /// After a frame ending is seen, reading continues while bytes keep arriving. The loop stops at
    /// the first empty poll more than 5 ms after the last read, so back-to-back trailing frames are
    /// also captured. A full buffer ends the loop early. The result is the last complete frame, or
    /// all bytes if no frame is found, or an empty array when nothing arrived.
    /// </summary>
    private async Task<byte[]> ReceiveFrameAsync(byte[] sentData, TimeSpan timeout, CancellationToken ct)
    {
        var completeBuffer = new byte[4096];
        var offset = 0;
        var deadline = DateTime.UtcNow + timeout;
        var lastReadTime = DateTime.UtcNow;
        var hasCompleteFrame = false;

        while (DateTime.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();
            if (_port!.BytesToRead > 0)
            {
                // Asks for no more than is waiting and no more than the space left, so offset
                // never passes the buffer length.
                var read = _port.Read(completeBuffer, offset, Math.Min(_port.BytesToRead, completeBuffer.Length - offset));
                offset += read;
                lastReadTime = DateTime.UtcNow;

                // Each check looks at all bytes gathered so far; once the flag is set it stays
                // set, and it only makes the idle stop possible.
                if (DleFramer.IsFrameComplete(completeBuffer.AsSpan(0, offset), offset) || 
                    IsAsciiFrameComplete(completeBuffer, offset))
                {
                    hasCompleteFrame = true;
                }

                if (offset >= completeBuffer.Length)
                {
                    break;
                }
            }
            else if (hasCompleteFrame && (DateTime.UtcNow - lastReadTime).TotalMilliseconds > 5)
            {
                break;
            }
            else
            {
                await Task.Delay(10, ct).ConfigureAwait(false);
            }
        }

        if (offset == 0)
            return Array.Empty<byte>();

        // The 0x10-based framing is tried first, so a frame of that kind wins even when a frame of
        // the other kind lies later in the buffer.
        var lastHexFrame = ExtractLastHexFrame(completeBuffer, offset);
        if (lastHexFrame is not null)
            return lastHexFrame;

        var lastAsciiFrame = ExtractLastAsciiFrame(completeBuffer, offset);
        if (lastAsciiFrame is not null)
            return lastAsciiFrame;

        var result = new byte[offset];
        Buffer.BlockCopy(completeBuffer, 0, result, 0, offset);
        return result;
    }

    /// <summary>
    /// Searches backwards for the last 0x10 0x03 pair, then backwards before it for a 0x10 0x02
    /// pair whose 0x10 is not itself preceded by 0x10. It returns the bytes from that start through
    /// the end pair, or null if either marker is missing. Example: for 10 02 41 10 03 10 02 42 10
    /// 03 the end falls after index 9 and the start at index 5, giving 10 02 42 10 03.
    /// </summary>
    private static byte[]? ExtractLastHexFrame(byte[] buffer, int length)
    {
        var frameEnd = -1;
        for (var i = length - 1; i >= 1; i--)
        {
            if (buffer[i] == 0x03 && buffer[i - 1] == 0x10)
            {
                frameEnd = i + 1;
                break;
            }
        }

        if (frameEnd < 0)
            return null;

        var frameStart = -1;
        // Starting at frameEnd - 3 keeps the start pair from overlapping the end pair.
        for (var i = frameEnd - 3; i >= 0; i--)
        {
            if (buffer[i] == 0x10 && buffer[i + 1] == 0x02 && (i == 0 || buffer[i - 1] != 0x10))
            {
                frameStart = i;
                break;
            }
        }

        if (frameStart < 0)
            return null;

        var frameLen = frameEnd - frameStart;
        var result = new byte[frameLen];
        Buffer.BlockCopy(buffer, frameStart, result, 0, frameLen);
        return result;
    }

    /// <summary>
    /// Same backward search with 0x21 0x5D as the end pair and 0x21 0x5B as the start pair, but
    /// without the preceding-byte check. Example: 21 5B 31 21 5D ends at 5 and starts at 0, so all
    /// five bytes are returned.
    /// </summary>
    private static byte[]? ExtractLastAsciiFrame(byte[] buffer, int length)
    {
        var frameEnd = -1;
        for (var i = length - 1; i >= 1; i--)
        {
            if (buffer[i] == 0x5D && buffer[i - 1] == 0x21)
            {
                frameEnd = i + 1;
                break;
            }
        }

        if (frameEnd < 0)
            return null;

        var frameStart = -1;
        for (var i = frameEnd - 3; i >= 0; i--)
        {
            if (buffer[i] == 0x21 && buffer[i + 1] == 0x5B)
            {
                frameStart = i;
                break;
            }
        }

        if (frameStart < 0)
            return null;

        var frameLen = frameEnd - frameStart;
        var result = new byte[frameLen];
        Buffer.BlockCopy(buffer, frameStart, result, 0, frameLen);
        return result;
    }

    /// <summary>
    /// Checks only that the buffer ends in 0x21 0x5D; the four-byte minimum leaves room for a start
    /// pair, but that pair is not checked.
    /// </summary>
    private static bool IsAsciiFrameComplete(byte[] buffer, int length)
    {
        if (length < 4)
            return false;
        return buffer[length - 2] == 0x21 && buffer[length - 1] == 0x5D;
    }

    /// <summary>
    /// Returns at once in KeepOpen mode, and also when no settings are stored, because null falls
    /// to true. Otherwise it tears the port down step by step and swallows each failure. The
    /// finally block always clears _port and forces a collection with a finalizer wait, so the next
    /// call reopens from scratch.
    /// </summary>
    private void CloseAndReleasePort()
    {
        if (_connectionInfo?.KeepOpen ?? true)
        {
            return;
        }

        try
        {
            if (_port is not null)
            {
                if (_port.IsOpen)
                {
                    try
                    {
                        _port.DiscardInBuffer();
                    }
                    catch
                    {
                    }
                    try
                    {
                        _port.DiscardOutBuffer();
                    }
                    catch
                    {
                    }
                    try
                    {
                        _port.BaseStream?.Dispose();
                    }
                    catch
                    {
                    }
                    _port.Close();
                }
                _port.Dispose();
            }
        }
        catch
        {
        }
        finally
        {
            _port = null;
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
    }

    /// <summary>
    /// Runs synchronously despite returning a Task. It throws if no settings are stored, reuses an
    /// open port, or else builds a new port from the stored settings and opens it. Unlike
    /// ConnectAsync, it does not discard the buffers after opening.
    /// </summary>
    private Task EnsureOpenAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (_connectionInfo is null)
            throw new InvalidOperationException("ConnectAsync를 먼저 호출하십시오.");

        if (_port is null || !_port.IsOpen)
        {
            _port?.Dispose();
            _port = new SerialPort
            {
                PortName = _connectionInfo.PortName,
                BaudRate = _connectionInfo.BaudRate,
                DataBits = _connectionInfo.DataBits,
                Parity = Parity.None,
                StopBits = StopBits.One,
                ReadTimeout = _connectionInfo.ResponseLatencyMs,
                WriteTimeout = _connectionInfo.ResponseLatencyMs,
                DtrEnable = true,
                RtsEnable = true
            };
            _port.Open();
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Waits at most two seconds for the lock and continues whether or not it was obtained, then
    /// closes and disposes the port and the lock.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _portLock.Wait(TimeSpan.FromSeconds(2));
        if (_port?.IsOpen ?? false)
        {
            try
            {
                _port.Close();
            }
            catch
            {
            }
        }
        _port?.Dispose();
        _portLock.Dispose();
    }
}
