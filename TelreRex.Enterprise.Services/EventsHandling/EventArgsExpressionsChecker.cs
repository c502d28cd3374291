/*
 * Decides whether an expression holds for an event's arguments, keeping a separate memory cache
 * for each concrete event-args type. The single public Check method picks the cache that matches
 * the runtime type of the arguments. It hands the expression, the typed arguments and that cache
 * to a Check overload not declared in this class. Arguments of any other type fall back to a
 * shared common cache and an overload that receives no arguments. Every cache belongs to one
 * instance, so two checkers never share entries.
 */
using Microsoft.Extensions.Caching.Memory;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.Expressions;
using System.Linq.Expressions;

namespace TelreRex.Enterprise.Services.EventsHandling;

public sealed class EventArgsExpressionsChecker : ExpressionsChecker
{
    /// <summary>
    /// Static, so every instance hands the same options to the base constructor; with a sliding
    /// expiration, an entry stored under these options is dropped once six hours pass without it
    /// being read.
    /// </summary>
    private static readonly MemoryCacheEntryOptions CacheEntryOptions = new()
    {
        SlidingExpiration = TimeSpan.FromHours(6),
    };

    /// <summary>
    /// Used for event args that match none of the typed arms in Check; its overload receives only
    /// the expression, not the arguments.
    /// </summary>
    private readonly MemoryCache _commonExpressionsCache = new(new MemoryCacheOptions());
    /// <summary>
    /// One cache per args type, so an entry stored for one event type can never be returned for
    /// another, even if their keys coincide.
    /// </summary>
    private readonly MemoryCache _motionDetectedExpressionsCache = new(new MemoryCacheOptions());
    private readonly MemoryCache _lineEventExpressionsCache = new(new MemoryCacheOptions());
    private readonly MemoryCache _intrusionExpressionsCache = new(new MemoryCacheOptions());
    private readonly MemoryCache _speedExpressionsCache = new(new MemoryCacheOptions());
    private readonly MemoryCache _faceIdentifiedExpressionsCache = new(new MemoryCacheOptions());
    private readonly MemoryCache _wagonExpressionsCache = new(new MemoryCacheOptions());
    private readonly MemoryCache _objectExpressionsCache = new(new MemoryCacheOptions());
    private readonly MemoryCache _zoneExpressionsCache = new(new MemoryCacheOptions());
    private readonly MemoryCache _deviceExpressionsCache = new(new MemoryCacheOptions());
    private readonly MemoryCache _qrExpressionsCache = new(new MemoryCacheOptions());
    private readonly MemoryCache _valueExpressionsCache = new(new MemoryCacheOptions());
    private readonly MemoryCache _licenseExpressionsCache = new(new MemoryCacheOptions());
    private readonly MemoryCache _objectViolatedExpressionsCache = new(new MemoryCacheOptions());
    private readonly MemoryCache _codeExpressionsCache = new(new MemoryCacheOptions());
    private readonly MemoryCache _gestureExpressionsCache = new(new MemoryCacheOptions());
    private readonly MemoryCache _classViolatedExpressionsCache = new(new MemoryCacheOptions());
    private readonly MemoryCache _countingNotifyExpressionsCache = new(new MemoryCacheOptions());
    private readonly MemoryCache _countingAlarmExpressionsCache = new(new MemoryCacheOptions());
    private readonly MemoryCache _poseExpressionsCache = new(new MemoryCacheOptions());
    private readonly MemoryCache _loiteringExpressionsCache = new(new MemoryCacheOptions());
    private readonly MemoryCache _protectionExpressionsCache = new(new MemoryCacheOptions());

    public EventArgsExpressionsChecker() : base(CacheEntryOptions)
    {
    }
    
    /// <summary>
    /// Returns true for a null expression, so a missing filter lets every event through; otherwise
    /// the result comes from whichever overload the type switch selects.
    /// </summary>
    public bool Check(Expression expression, IEventArgs args)
    {
        if (expression is null)
            return true;

        // Arms are tested top to bottom, so an args object matching more than one type pattern
        // goes to the first. A new event type without its own arm reaches the common cache rather
        // than failing. Null args match no type pattern and also land in the discard arm.
        return args switch
        {
            MotionDetectedEventArgs motion => Check(expression, motion, _motionDetectedExpressionsCache),
            LineEventArgs line => Check(expression, line, _lineEventExpressionsCache),
            IntrusionEventArgs intrusion => Check(expression, intrusion, _intrusionExpressionsCache),
            SpeedEventArgs speed => Check(expression, speed, _speedExpressionsCache),
            FaceIdentifiedEventArgs face => Check(expression, face, _faceIdentifiedExpressionsCache),
            WagonNumberRecognizedEventArgs wagon => Check(expression, wagon, _wagonExpressionsCache),
            ObjectDetectedEventArgs detected => Check(expression, detected, _objectExpressionsCache),
            ZoneEventArgs zone => Check(expression, zone, _zoneExpressionsCache),
            DeviceEventArgs device => Check(expression, device, _deviceExpressionsCache),
            QrVerificationEventArgs qr => Check(expression, qr, _qrExpressionsCache),
            ValueViolatedEventArgs value => Check(expression, value, _valueExpressionsCache),
            LicensePlateRecognitionEventArgs licensePlate => Check(expression, licensePlate, _licenseExpressionsCache),
            ObjectViolatedEventArgs objectViolated => Check(expression, objectViolated, _objectViolatedExpressionsCache),
            CodeRecognizedEventArgs code => Check(expression, code, _codeExpressionsCache),
            GestureReactionEventArgs gesture => Check(expression, gesture, _gestureExpressionsCache),
            ClassViolatedEventArgs classViolated => Check(expression, classViolated, _classViolatedExpressionsCache),
            ClassCountingNotifyEventArgs countingNotify => Check(expression, countingNotify, _countingNotifyExpressionsCache),
            ClassCountingAlarmEventArgs countingAlarm => Check(expression, countingAlarm, _countingAlarmExpressionsCache),
            PoseDetectedEventArgs pose => Check(expression, pose, _poseExpressionsCache),
            HumanLoiteringEventArgs loitering => Check(expression, loitering, _loiteringExpressionsCache),
            NoProtectionDetectedEventArgs protection => Check(expression, protection, _protectionExpressionsCache),
            _ => Check(expression, _commonExpressionsCache),
        };
    }
}
