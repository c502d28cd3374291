namespace TelreRex.Enterprise.Domain.Shared.EventsHandling;

// Arguments of analytics events, one type per kind. Trigger expressions filter events by these
// properties (see the type resolvers in Expressions.TypeResolvers).

/// <summary>
/// An event that carries no arguments.
/// </summary>
public record EmptyEventArgs : IEventArgs;

/// <summary>
/// An analytics event of a kind with no arguments of its own.
/// </summary>
public record EmptyAnalyticsEventArgs : IEventArgs;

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

public record MotionDetectedEventArgs(string ZoneName) : IEventArgs;

/// <summary>
/// An object crossed a line.
/// </summary>
public record LineEventArgs(string LineName, string Direction, string ObjectClass) : IEventArgs;

public record IntrusionEventArgs(string ZoneName, string ObjectClass) : IEventArgs;

public record SpeedEventArgs(string ObjectClass, double Speed) : IEventArgs;

public record FaceIdentifiedEventArgs(string PersonName, string ListName, double Similarity) : IEventArgs;

public record WagonNumberRecognizedEventArgs(string Number) : IEventArgs;

public record ObjectDetectedEventArgs(string ObjectClass, double Confidence) : IEventArgs;

public record ZoneEventArgs(string ZoneName, string ObjectClass, int ObjectsCount) : IEventArgs;

/// <summary>
/// A device attached to the analytics server changed its state.
/// </summary>
public record DeviceEventArgs(string DeviceName, string State) : IEventArgs;

public record QrVerificationEventArgs(string Code, bool IsValid) : IEventArgs;

/// <summary>
/// A measured value left its allowed range.
/// </summary>
public record ValueViolatedEventArgs(string ValueName, double Value, double Threshold) : IEventArgs;

public record LicensePlateRecognitionEventArgs(string Number, string Country, string ListName) : IEventArgs;

public record ObjectViolatedEventArgs(string ObjectClass, string Violation) : IEventArgs;

public record CodeRecognizedEventArgs(string Code, string CodeType) : IEventArgs;

public record GestureReactionEventArgs(string Gesture) : IEventArgs;

public record ClassViolatedEventArgs(string ObjectClass, string Violation) : IEventArgs;

public record ClassCountingNotifyEventArgs(string ObjectClass, int Count) : IEventArgs;

public record ClassCountingAlarmEventArgs(string ObjectClass, int Count, int Threshold) : IEventArgs;

public record PoseDetectedEventArgs(string Pose) : IEventArgs;

public record HumanLoiteringEventArgs(string ZoneName, TimeSpan Duration) : IEventArgs;

public record NoProtectionDetectedEventArgs(string Equipment) : IEventArgs;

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
        eventKind.Name is { } name && ArgsTypes.TryGetValue(name, out var type) ? type : null;
}
