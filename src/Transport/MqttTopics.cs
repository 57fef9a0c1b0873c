namespace BriteRio.Transport;

/// <summary>MQTT Topic 상수. 설계 문서 섹션 6.1 참조.</summary>
public static class MqttTopics
{
    public const string Message = "/db_msg";
    /// <summary>
    /// Setting has no response topic, so nothing subscribed receives its replies.
    /// </summary>
    public const string Setting = "/db_set";
    public const string Schedule = "/db_sch";
    /// <summary>
    /// Response topics are request topics plus "_r", and only these two are subscribed.
    /// </summary>
    public const string MessageResponse = "/db_msg_r";
    public const string ScheduleResponse = "/db_sch_r";

    /// <summary>Subscribe 대상 Topic 목록.</summary>
    public static readonly string[] SubscribeTopics = [MessageResponse, ScheduleResponse];

    /// <summary>Publish 대상 Topic 목록.</summary>
    public static readonly string[] PublishTopics = [Message, Setting, Schedule];
}
