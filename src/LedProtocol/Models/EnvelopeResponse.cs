using System.Text.Json;
using System.Text.Json.Serialization;

namespace Belvario.LedProtocol.Models;

/// <summary>
/// JSON-RPC 2.0 응답 Envelope.
///
/// <para>
/// 성공 시 <see cref="Result"/>가 채워지고 <see cref="Error"/>는 <c>null</c>이다.
/// 실패 시 그 반대이다.
/// </para>
/// </summary>
public sealed class EnvelopeResponse
{
    /// <summary>JSON-RPC 버전. 항상 <c>"2.0"</c>.</summary>
    [JsonPropertyName("jsonrpc")]
    public string JsonRpc { get; set; } = "2.0";

    /// <summary>
    /// 요청과 연결된 식별자.
    /// 정수(long) 또는 문자열일 수 있으므로 <see cref="JsonElement"/>로 받는다.
    /// </summary>
    [JsonPropertyName("id")]
    public JsonElement? Id { get; set; }

    /// <summary>성공 결과. 객체 또는 배열. 실패 시 <c>null</c>.</summary>
    [JsonPropertyName("result")]
    public JsonElement? Result { get; set; }

    /// <summary>오류 정보. 성공 시 <c>null</c>.</summary>
    [JsonPropertyName("error")]
    public EnvelopeError? Error { get; set; }
}

/// <summary>
/// JSON-RPC 2.0 오류 객체.
/// </summary>
public sealed class EnvelopeError
{
    /// <summary>JSON-RPC 표준 오류 코드(예: <c>-32600</c>, <c>-32601</c>, <c>-32603</c>).</summary>
    [JsonPropertyName("code")]
    public int Code { get; set; }

    /// <summary>오류 설명 문자열.</summary>
    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;

    /// <summary>추가 디버그 정보(선택).</summary>
    [JsonPropertyName("data")]
    public JsonElement? Data { get; set; }
}
