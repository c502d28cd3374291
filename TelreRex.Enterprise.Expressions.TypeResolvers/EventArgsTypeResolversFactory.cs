/*
 * Holds one resolver per supported event-args type, with every resolver sharing a single property
 * cache, and hands them out by args type or by analytics event kind. The kind lookup first turns
 * the kind into an args type, then takes the same path as the type lookup. All resolvers are built
 * once when the class initializes, and the same instances are returned on every call.
 */
using System.Collections.Concurrent;
using System.Reflection;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;

namespace TelreRex.Enterprise.Expressions.TypeResolvers;

public static class EventArgsTypeResolversFactory
{
    /// <summary>
    /// Declared before Map because static field initializers run in textual order, and Map's
    /// entries need this cache to be assigned already.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, PropertyInfo[]> Cache = [];
    /// <summary>
    /// Written only during static initialization; later calls only read it.
    /// </summary>
    private static readonly Dictionary<Type, ITypeResolver> Map = new()
    {
        [typeof(EmptyEventArgs)] = new EventArgsTypeResolver<EmptyEventArgs>(Cache),
        [typeof(EmptyAnalyticsEventArgs)] = new EventArgsTypeResolver<EmptyAnalyticsEventArgs>(Cache),
        [typeof(CameraEventArgs)] = new EventArgsTypeResolver<CameraEventArgs>(Cache),
        [typeof(CameraPinEventArgs)] = new EventArgsTypeResolver<CameraPinEventArgs>(Cache),
        [typeof(SensorEventArgs<>)] = new EventArgsTypeResolver<ISensorEventArgs>(Cache),
        [typeof(MotionDetectedEventArgs)] = new EventArgsTypeResolver<MotionDetectedEventArgs>(Cache),
        [typeof(LineEventArgs)] = new EventArgsTypeResolver<LineEventArgs>(Cache),
        [typeof(IntrusionEventArgs)] = new EventArgsTypeResolver<IntrusionEventArgs>(Cache),
        [typeof(SpeedEventArgs)] = new EventArgsTypeResolver<SpeedEventArgs>(Cache),
        [typeof(FaceIdentifiedEventArgs)] = new EventArgsTypeResolver<FaceIdentifiedEventArgs>(Cache),
        [typeof(WagonNumberRecognizedEventArgs)] = new EventArgsTypeResolver<WagonNumberRecognizedEventArgs>(Cache),
        [typeof(ObjectDetectedEventArgs)] = new EventArgsTypeResolver<ObjectDetectedEventArgs>(Cache),
        [typeof(ZoneEventArgs)] = new EventArgsTypeResolver<ZoneEventArgs>(Cache),
        [typeof(DeviceEventArgs)] = new EventArgsTypeResolver<DeviceEventArgs>(Cache),
        [typeof(QrVerificationEventArgs)] = new EventArgsTypeResolver<QrVerificationEventArgs>(Cache),
        [typeof(ValueViolatedEventArgs)] = new EventArgsTypeResolver<ValueViolatedEventArgs>(Cache),
        [typeof(LicensePlateRecognitionEventArgs)] = new EventArgsTypeResolver<LicensePlateRecognitionEventArgs>(Cache),
        [typeof(ObjectViolatedEventArgs)] = new EventArgsTypeResolver<ObjectViolatedEventArgs>(Cache),
        [typeof(CodeRecognizedEventArgs)] = new EventArgsTypeResolver<CodeRecognizedEventArgs>(Cache),
        [typeof(GestureReactionEventArgs)] = new EventArgsTypeResolver<GestureReactionEventArgs>(Cache),
        [typeof(ClassViolatedEventArgs)] = new EventArgsTypeResolver<ClassViolatedEventArgs>(Cache),
        [typeof(ClassCountingNotifyEventArgs)] = new EventArgsTypeResolver<ClassCountingNotifyEventArgs>(Cache),
        [typeof(ClassCountingAlarmEventArgs)] = new EventArgsTypeResolver<ClassCountingAlarmEventArgs>(Cache),
        [typeof(PoseDetectedEventArgs)] = new EventArgsTypeResolver<PoseDetectedEventArgs>(Cache),
        [typeof(HumanLoiteringEventArgs)] = new EventArgsTypeResolver<HumanLoiteringEventArgs>(Cache),
        [typeof(NoProtectionDetectedEventArgs)] = new EventArgsTypeResolver<NoProtectionDetectedEventArgs>(Cache),
    };

    public static ITypeResolver? TryCreateFor(Type argsType)
    {
        // Returns the shared resolver instance rather than a new one, or null when the type has no
        // entry.
        return Map.GetValueOrDefault(argsType);
    }

    public static ITypeResolver? TryCreateFor(AnalyticsEventKind eventKind)
    {
        // AnalyticsEventKindMap supplies the args type; a kind without one yields null before Map
        // is consulted.
        Type? argsType = AnalyticsEventKindMap.TryGetArgsType(eventKind);
        if (argsType == null)
            return null;

        return TryCreateFor(argsType);
    }
}
