using System.Buffers;
using System.Text;
using System.Text.Json;
using MQTTnet;
using MQTTnet.Protocol;

namespace BriteRio.Transport;

/// <summary>
/// MQTT 브로커를 통한 ASCII 프로토콜 전송 계층.
///
/// <para>
/// <b>통신 방식</b>: ASCII [GT]/[H] 프로토콜을 사용한다.
/// 수신 메시지는 내부 큐에 쌓이고, 응답 매칭은 상위 계층에서 수행한다.
/// Fire-and-forget: <see cref="IsConnected"/>는 브로커 연결 성공 시 즉시 <c>true</c>.
/// </para>
///
/// <para>
/// <b>Topic 구조</b> (설계 문서 섹션 6):
/// <list type="bullet">
///   <item><c>/db_msg</c> (pub): 요청 메시지</item>
///   <item><c>/db_set</c> (pub): 설정 요청 메시지</item>
///   <item><c>/db_sch</c> (pub): 예약 명령 메시지</item>
///   <item><c>/db_msg_r</c> (sub): 메시지 응답</item>
///   <item><c>/db_sch_r</c> (sub): 예약 명령 응답</item>
/// </list>
/// 응답 수신 시 <c>{"db_asc": "..."}</c> 또는 <c>{"db_hex": "..."}</c> 페이로드에서
/// 응답 페이로드를 추출한다.
/// </para>
/// </summary>
public sealed class MqttTransport : ITransport
{
    #region Fields

    private readonly SemaphoreSlim _lock = new(1, 1);
    private readonly Queue<byte[]> _receiveQueue = new();
    /// <summary>
    /// Its count tracks the number of queued messages. Both change only under lock(_receiveQueue).
    /// </summary>
    private readonly SemaphoreSlim _receiveSignal = new(0);

    private ConnectionInfo? _connectionInfo;
    private IMqttClient? _mqttClient;
    private bool _disposed;

    /// <summary>
    /// 요청 메시지를 발행(publish)할 Topic.
    /// 기본값: <c>/db_msg</c>.
    /// </summary>
    public string CurrentPublishTopic { get; set; } = MqttTopics.Message;

    #endregion

    #region Properties

    /// <inheritdoc />
    public bool IsConnected => _mqttClient?.IsConnected == true;

    /// <inheritdoc />
    public TransportType Type => TransportType.Mqtt;

    #endregion

    #region ITransport Connection

    /// <inheritdoc />
    public async Task ConnectAsync(ConnectionInfo info, CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        ArgumentException.ThrowIfNullOrWhiteSpace(info.MqttBroker, nameof(info.MqttBroker));

        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            _connectionInfo = info;

            if (_mqttClient?.IsConnected == true)
                await _mqttClient.DisconnectAsync().ConfigureAwait(false);
            // The old client is disposed and a new one is built, so the handler below is attached
            // once per client.
            _mqttClient?.Dispose();

            var factory = new MqttClientFactory();
            _mqttClient = factory.CreateMqttClient();

            // Without a configured client id a random one is used, so two transports on one broker
            // get distinct ids.
            var optionsBuilder = new MqttClientOptionsBuilder()
                .WithTcpServer(info.MqttBroker, info.MqttPort)
                .WithClientId(info.MqttClientId ?? $"dabitche_{Guid.NewGuid():N}");

            if (!string.IsNullOrEmpty(info.MqttUsername))
                optionsBuilder = optionsBuilder.WithCredentials(info.MqttUsername, info.MqttPassword ?? "");

            // The handler is attached before connecting and subscribing, so replies that arrive
            // right after the subscription are queued.
            _mqttClient.ApplicationMessageReceivedAsync += OnMessageReceived;

            await _mqttClient.ConnectAsync(optionsBuilder.Build(), ct).ConfigureAwait(false);

            // 항상 모든 응답 Topic 구독 — 전체 커스텀 흐름(컨텐츠 전송 포함)을 위해
            var subOptionsBuilder = factory.CreateSubscribeOptionsBuilder();
            // Every response topic feeds the same queue. Replies are not separated by topic here.
            foreach (var topic in MqttTopics.SubscribeTopics)
                subOptionsBuilder = subOptionsBuilder.WithTopicFilter(topic);
            await _mqttClient.SubscribeAsync(subOptionsBuilder.Build(), ct).ConfigureAwait(false);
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
            if (_mqttClient?.IsConnected == true)
                await _mqttClient.DisconnectAsync().ConfigureAwait(false);

            // Unread replies are dropped so a later connection does not see them.
            ClearReceiveQueue();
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
        // The connection is checked before the lock, so a disconnect while waiting for the lock
        // surfaces from PublishAsync instead.
        EnsureConnected();

        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var payload = BuildPayload(data);
            // CurrentPublishTopic is read at publish time. Set it before the call to target the
            // settings or reservation topic.
            var msg = new MqttApplicationMessageBuilder()
                .WithTopic(CurrentPublishTopic)
                .WithPayload(payload)
                .Build();

            await _mqttClient!.PublishAsync(msg, ct).ConfigureAwait(false);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <inheritdoc />
    /// <remarks>
    /// publish 후 <see cref="OnMessageReceived"/>가 큐에 넣은 응답을 대기한다.
    /// ID 기반 응답 매칭은 <see cref="LedCommClient"/>에서 수행한다.
    /// </remarks>
    public async Task<byte[]> SendAndReceiveAsync(byte[] data, TimeSpan timeout, CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        EnsureConnected();

        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Clearing before publishing keeps stale messages from being taken as this reply.
            ClearReceiveQueue();

            var payload = BuildPayload(data);
            var msg = new MqttApplicationMessageBuilder()
                .WithTopic(CurrentPublishTopic)
                .WithPayload(payload)
                .Build();

            await _mqttClient!.PublishAsync(msg, ct).ConfigureAwait(false);
        }
        finally
        {
            _lock.Release();
        }

        // The lock is released before waiting, so other sends can publish meanwhile. The first
        // message to arrive is returned, whatever it answers.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(timeout);

        var deadline = DateTime.UtcNow + timeout;
        try
        {
            // The signal can be taken while ClearReceiveQueue empties the queue. The loop then
            // waits again until the deadline.
            do
            {
                await _receiveSignal.WaitAsync(timeoutCts.Token).ConfigureAwait(false);
                lock (_receiveQueue)
                {
                    if (_receiveQueue.TryDequeue(out var received))
                        return received;
                }
            }
            while (DateTime.UtcNow < deadline);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // 시간 초과 — 빈 배열 반환
        }

        // Reached only on timeout. Caller cancellation propagates instead.
        return [];
    }

    /// <summary>
    /// MQTT 메시지 수신 핸들러 — 응답을 내부 큐에 넣고 대기자를 깨운다.
    /// ACK 판별은 <see cref="LedCommClient"/>에서 수행한다.
    /// </summary>
    private Task OnMessageReceived(MqttApplicationMessageReceivedEventArgs e)
    {
        // Exceptions are not passed to the MQTT client. Payloads that are not the expected JSON,
        // or carry bad hex, are dropped.
        try
        {
            var payload = e.ApplicationMessage.Payload.ToArray();
            if (payload.Length == 0)
                return Task.CompletedTask;

            var response = ParsePayload(payload);
            if (response.Length > 0)
                EnqueueReceivedMessage(response);
        }
        catch (Exception)
        {
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// 수신된 MQTT 메시지(바이너리)를 큐에 추가하고 대기 중인 SendAndReceiveAsync를 깨운다.
    /// 내부 큐를 사용하므로 바이너리 ACK([0x10 0x02])와 ASCII ACK([ACK]) 모두 처리 가능하다.
    /// 테스트 등에서 수동으로 응답을 주입할 때 사용한다.
    /// </summary>
    public void EnqueueReceivedMessage(byte[] data)
    {
        lock (_receiveQueue)
        {
            _receiveQueue.Enqueue(data);
            // Releasing inside the lock keeps the signal count equal to the queue length.
            _receiveSignal.Release();
        }
    }

    private static byte[] BuildPayload(byte[] data)
    {
        // Frames starting 0x10 0x02 are sent as hex under db_hex, for example bytes 10 02 41
        // become "100241". Everything else is sent as UTF-8 text under db_asc.
        var isBinary = data.Length >= 2 && data[0] == 0x10 && data[1] == 0x02;
        var dict = new Dictionary<string, string>();
        if (isBinary)
            dict[MqttJsonKeys.Hex] = Convert.ToHexString(data);
        else
            dict[MqttJsonKeys.Ascii] = Encoding.UTF8.GetString(data);
        return Encoding.UTF8.GetBytes(JsonSerializer.Serialize(dict));
    }

    public static byte[] ParsePayload(byte[] payload)
    {
        // Throws on invalid JSON or non-string values. Callers other than OnMessageReceived must
        // handle that.
        var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(Encoding.UTF8.GetString(payload));
        if (dict is null)
            return [];
        // db_hex wins when both keys are present.
        if (dict.TryGetValue(MqttJsonKeys.Hex, out var hex))
            return Convert.FromHexString(hex);
        if (dict.TryGetValue(MqttJsonKeys.Ascii, out var asc))
            return Encoding.UTF8.GetBytes(asc);
        return [];
    }

    #endregion

    #region Helpers

    private void EnsureConnected()
    {
        if (_mqttClient is null || !_mqttClient.IsConnected)
            throw new InvalidOperationException("ConnectAsync를 먼저 호출하십시오.");
    }

    private void ClearReceiveQueue()
    {
        lock (_receiveQueue)
        {
            _receiveQueue.Clear();
            // Wait(0) takes one count without blocking, draining the signal to match the now-empty
            // queue.
            while (_receiveSignal.CurrentCount > 0)
                _receiveSignal.Wait(0);
        }
    }

    #endregion

    #region IDisposable

    /// <inheritdoc />
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        if (_mqttClient?.IsConnected == true)
        {
            // Dispose blocks on the disconnect and ignores its errors.
            try { _mqttClient.DisconnectAsync().GetAwaiter().GetResult(); }
            catch { }
        }
        _mqttClient?.Dispose();
        _lock.Dispose();
        _receiveSignal.Dispose();
    }

    #endregion
}
