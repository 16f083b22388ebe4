namespace quadavan.ServiceCore.Shared;

using System;
using System.Text.Json.Serialization;


/// <summary>
/// Enum representing trigger types, used for identifying the kind of event that starts an automation action.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum TriggerType
{
    /// <summary>
    /// Device event trigger type. 
    /// Intended for device signals like heartbeat timeout, button press or card read.
    /// </summary>
    DeviceEvent = 0,

    /// <summary>
    /// Time-based trigger type.
    /// Triggers at specific times or intervals.
    /// </summary>
    Time = 1,

    /// <summary>
    /// Manually executed operator event trigger type.
    /// </summary>
    OperatorEvent = 2,

    /// <summary>
    /// Region event trigger type.
    /// Intended for individual host detection.
    /// </summary>
    RegionEvent = 3,
    // Named by the callers (values chosen here).
    EventTrigger = 4,
    Schedule = 5,
    ScheduledTrigger = 6,
    Unspecified = 7,
}


/// <summary>
/// Named entitlement keys consumed by the services.
///
/// Centralizing the key names here lets every consumer agree on the same
/// string without a per-service magic constant.
/// </summary>
public static class UmsFeatures
{
    /// <summary>
    /// Maximum number of controller hosts a tenant is licensed for.
    /// </summary>
    public const string MaxControllerLicensed = "Quadavan.MaxControllerLicensed";
}


/// <summary>
/// Controls the kind of credential a user credential row represents.
/// </summary>
public enum UserCredentialType
{
    /// <summary>Ordinary citizen / host credential.</summary>
    Normal = 0x00,

    /// <summary>Shared credential requiring two parties to present together.</summary>
    DualCustody = 0x01,

    /// <summary>Authorized guard credential.</summary>
    Guard = 0x02,

    /// <summary>Visitor credential.</summary>
    Visitor = 0x04,
    // Named by the callers (values chosen here).
    FESCard = 5,
    StandardCard = 6,
}
