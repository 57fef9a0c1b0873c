namespace BriteRio.Transport;

/// <summary>
/// JSON payload keys used by the MQTT transport.
/// </summary>
public static class MqttJsonKeys
{
    /// <summary>ASCII envelope/response token field name.</summary>
    public const string Ascii = "db_asc";
    /// <summary>Compact hex JSON object field name.</summary>
    public const string Hex = "db_hex";
}
