using System.Text.Json;
using System.Text.Json.Serialization;

namespace Belvario.LedProtocol.Models;

/// <summary>
/// JSON-RPC 2.0 요청 Envelope. WebSocket/MQTT Transport에서 사용된다.
///
/// <para>
/// 예시 페이로드(설계 문서 1.6절 참조):
/// <code>
/// {"jsonrpc":"2.0","method":"power_pixel","params":{"power":1},"id":"abc-123"}
/// </code>
/// 알림(Notification)으로 사용하려면 <see cref="Id"/>를 <c>null</c>로 두거나
/// 직렬화 시 키 자체를 제거하도록 <see cref="JsonIgnoreCondition.WhenWritingNull"/>을 사용한다.
/// </para>
/// </summary>
public sealed class EnvelopeRequest
{
    /// <summary>JSON-RPC 버전. 항상 <c>"2.0"</c>.</summary>
    [JsonPropertyName("jsonrpc")]
    public string JsonRpc { get; set; } = "2.0";

    /// <summary>호출할 메서드명. 예: <c>"power_pixel"</c>, <c>"get_status"</c>.</summary>
    [JsonPropertyName("method")]
    public string Method { get; set; } = string.Empty;

    /// <summary>매개변수(JSON 객체 또는 배열). 없으면 <c>null</c>.</summary>
    [JsonPropertyName("params")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public object? Params { get; set; }

    /// <summary>요청 식별자. 알림 메시지에서는 <c>null</c>.</summary>
    [JsonPropertyName("id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public object? Id { get; set; }
}
