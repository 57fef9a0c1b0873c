namespace BriteRio.Transport;

/// <summary>
/// Transport 생성 및 연결에 필요한 파라미터를 담는 불변 레코드.
///
/// <para>
/// 프로토콜 유형(바이너리 Serial, ASCII UDP, ASCII MQTT)은
/// <see cref="ILedCommClient"/> 팩토리에서 Transport 종류에 따라 자동 결정된다.
/// 따라서 명시적 프로토콜 유형 파라미터를 받지 않는다.
/// </para>
/// </summary>
public record ConnectionInfo
{
    /// <summary>시리얼 포트 이름. 예: <c>"COM3"</c>, <c>"/dev/ttyUSB0"</c>.</summary>
    public string PortName { get; init; } = string.Empty;

    /// <summary>시리얼 통신 속도(baud). 기본값 <c>9600</c>.</summary>
    public int BaudRate { get; init; } = 9600;

    /// <summary>데이터 비트 수. 기본값 <c>8</c>.</summary>
    public int DataBits { get; init; } = 8;

    /// <summary>UDP 대상 호스트. 예: <c>"192.168.1.100"</c>.</summary>
    public string Host { get; init; } = string.Empty;

    /// <summary>UDP 포트. 기본값 <c>5000</c>.</summary>
    public int Port { get; init; } = 5000;

    /// <summary>MQTT 브로커 호스트. 예: <c>"mqtt.example.com"</c>.</summary>
    public string MqttBroker { get; init; } = string.Empty;

    /// <summary>MQTT 포트. 기본값 <c>1883</c>.</summary>
    public int MqttPort { get; init; } = 1883;

    /// <summary>MQTT 클라이언트 ID. 생략 시 자동 생성.</summary>
    public string MqttClientId { get; init; } = $"dabitche_{Guid.NewGuid():N}";

    /// <summary>MQTT 인증 사용자명. 생략 시 인증 없음.</summary>
    public string? MqttUsername { get; init; }

    /// <summary>MQTT 인증 비밀번호.</summary>
    public string? MqttPassword { get; init; }

    /// <summary>명령 응답 대기 타임아웃(ms). 기본값 <c>1000</c>.</summary>
    public int ResponseLatencyMs { get; init; } = 1000;

    /// <summary>
    /// WebSocket 전용: 연결 상태를 유지할지 여부.
    /// <c>true</c>이면 명령 전송마다 새로 연결하지 않고 기존 연결을 재사용한다.
    /// </summary>
    public bool KeepOpen { get; init; } = false;
}
