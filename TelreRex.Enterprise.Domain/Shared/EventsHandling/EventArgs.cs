namespace TelreRex.Enterprise.Domain.Shared.EventsHandling;

// Arguments of analytics events, one type per kind. Trigger expressions filter events by these
// properties (see the type resolvers in Expressions.TypeResolvers).

/// <summary>
/// Arguments of an event raised by an analytics server.
/// </summary>
public interface IAnalyticsEventArgs : IEventArgs
{
}

/// <summary>
/// An event that carries no arguments.
/// </summary>
public record EmptyEventArgs : IEventArgs;

/// <summary>
/// An analytics event of a kind with no arguments of its own.
/// </summary>
public record EmptyAnalyticsEventArgs : IAnalyticsEventArgs;

/// <summary>
/// An event of a camera (video channel).
/// </summary>
public record CameraEventArgs(string CameraName) : IEventArgs;

/// <summary>
/// A camera's input pin changed its state.
/// </summary>
public record CameraPinEventArgs(string CameraName, uint PinIndex, bool State) : IEventArgs;

/// <summary>
/// A sensor reading, whatever the type of its value.
/// </summary>
public interface ISensorEventArgs : IEventArgs
{
    string SensorName { get; }
}

public record SensorEventArgs<TValue>(string SensorName, TValue Value) : ISensorEventArgs;

public record MotionDetectedEventArgs(string ZoneName) : IAnalyticsEventArgs;

/// <summary>
/// An object crossed a line.
/// </summary>
public record LineEventArgs(string LineName, string Direction, string ObjectClass) : IAnalyticsEventArgs;

public record IntrusionEventArgs(string ZoneName, string ObjectClass) : IAnalyticsEventArgs;

public record SpeedEventArgs(string ObjectClass, double Speed) : IAnalyticsEventArgs;

public record FaceIdentifiedEventArgs(string PersonName, string ListName, double Similarity) : IAnalyticsEventArgs;

public record WagonNumberRecognizedEventArgs(string Number) : IAnalyticsEventArgs;

public record ObjectDetectedEventArgs(string ObjectClass, double Confidence) : IAnalyticsEventArgs;

public record ZoneEventArgs(string ZoneName, string ObjectClass, int ObjectsCount) : IAnalyticsEventArgs;

/// <summary>
/// A device attached to the analytics server changed its state.
/// </summary>
public record DeviceEventArgs(string DeviceName, string State) : IAnalyticsEventArgs;

public record QrVerificationEventArgs(string Code, bool IsValid) : IAnalyticsEventArgs;

/// <summary>
/// A measured value left its allowed range.
/// </summary>
public record ValueViolatedEventArgs(string ValueName, double Value, double Threshold) : IAnalyticsEventArgs;

public record LicensePlateRecognitionEventArgs(string Number, string Country, string ListName) : IAnalyticsEventArgs;

public record ObjectViolatedEventArgs(string ObjectClass, string Violation) : IAnalyticsEventArgs;

public record CodeRecognizedEventArgs(string Code, string CodeType) : IAnalyticsEventArgs;

public record GestureReactionEventArgs(string Gesture) : IAnalyticsEventArgs;

public record ClassViolatedEventArgs(string ObjectClass, string Violation) : IAnalyticsEventArgs;

public record ClassCountingNotifyEventArgs(string ObjectClass, int Count) : IAnalyticsEventArgs;

public record ClassCountingAlarmEventArgs(string ObjectClass, int Count, int Threshold) : IAnalyticsEventArgs;

public record PoseDetectedEventArgs(string Pose) : IAnalyticsEventArgs;

public record HumanLoiteringEventArgs(string ZoneName, TimeSpan Duration) : IAnalyticsEventArgs;

public record NoProtectionDetectedEventArgs(string Equipment) : IAnalyticsEventArgs;

/// <summary>
/// The arguments type of each analytics event kind. Kinds are named as the stored events name
/// their arguments (Motion, Line, ...).
/// </summary>
public static class AnalyticsEventKindMap
{
    private static readonly IReadOnlyDictionary<string, Type> ArgsTypes = new Dictionary<string, Type>
    {
        ["Motion"] = typeof(MotionDetectedEventArgs),
        ["Line"] = typeof(LineEventArgs),
        ["Intrusion"] = typeof(IntrusionEventArgs),
        ["Speed"] = typeof(SpeedEventArgs),
        ["Face"] = typeof(FaceIdentifiedEventArgs),
        ["Wagon"] = typeof(WagonNumberRecognizedEventArgs),
        ["ObjectDetected"] = typeof(ObjectDetectedEventArgs),
        ["Zone"] = typeof(ZoneEventArgs),
        ["Device"] = typeof(DeviceEventArgs),
        ["Qr"] = typeof(QrVerificationEventArgs),
        ["ValueViolated"] = typeof(ValueViolatedEventArgs),
        ["LicensePlate"] = typeof(LicensePlateRecognitionEventArgs),
        ["ObjectViolated"] = typeof(ObjectViolatedEventArgs),
        ["Code"] = typeof(CodeRecognizedEventArgs),
        ["Gesture"] = typeof(GestureReactionEventArgs),
        ["ClassViolated"] = typeof(ClassViolatedEventArgs),
        ["ClassCountingNotify"] = typeof(ClassCountingNotifyEventArgs),
        ["ClassCountingAlarm"] = typeof(ClassCountingAlarmEventArgs),
        ["Pose"] = typeof(PoseDetectedEventArgs),
        ["Loitering"] = typeof(HumanLoiteringEventArgs),
        ["NoProtection"] = typeof(NoProtectionDetectedEventArgs),
    };

    /// <summary>
    /// Null for a kind with no arguments type.
    /// </summary>
    public static Type? TryGetArgsType(AnalyticsEventKind eventKind) =>
        eventKind.InternalName is { } name && ArgsTypes.TryGetValue(name, out var type) ? type : null;
}
