using quadavan.ServiceCore.Shared;
using static quadavan.ServiceCore.Shared.TecomProtocol;

namespace quadavan.Services.RetrieveConfig;

// Names the RetrieveConfig commands use and no file of the source defines. Their numbers are
// not in the source: each comes from what the callers and their neighbours say.

internal static class Constants
{
    /// <summary>
    /// The controller's own (onboard) DGP: it is addressed without a unit shell header, and the
    /// NAC commands default their DGP number to 16 (RetrieveNacDoorLiftReadersConfig,
    /// RetrieveNacModeConfig, RetrieveDgpConfig skips address 16).
    /// </summary>
    public const int OnboardDgpNumber = 16;
}

internal enum DgpNo
{
    /// <summary>The NAC's door module sits on the onboard DGP.</summary>
    Nac4 = Constants.OnboardDgpNumber,
}

/// <summary>
/// Offsets in one record as ParseResponsePacket hands it on: header (0), length (1), record number
/// (2), interface type or sub-header (3), data (4).
/// </summary>
internal enum RetrieveOffset
{
    DataA = BYTE_PKT_START_OF_DATA,
    DataC = BYTE_PKT_START_OF_DATA + 2,
}

internal enum SimFlags : byte
{
    /// <summary>SendCommsHardwareConfig writes 1 for an enabled SIM interface.</summary>
    Enabled = 0x01,
}

internal enum RequestOption : byte
{
    /// <summary>"Request Option = 0x04" (RetrieveOnboardConfig).</summary>
    ALL_DATA = 0x04,
}

internal enum CommandClass : byte
{
    /// <summary>The record request, the same byte RetrieveBaseConfig sends for every retrieve.</summary>
    CMD_GET_CONFIG_RECORD = Header.CMD_ENTITY_REQ,
}

internal enum FormattedIOCHPlusFunction : byte
{
    /// <summary>Function byte of a CH Plus formatted I/O request that expects a reply.</summary>
    SendReceive = 0x01,
}

// The values these callers pass to EventServiceClient.RaiseEventAsync as the event's queue
// priority: the status-change priority, which is RaiseEventAsync's default and what the other
// config events pass (RetrieveUserConfig, BaseControl: 90).
internal enum EventCategory : byte
{
    Config = (byte)RawEventPriority.StatusChanged,
}

internal enum CosReference : byte
{
    BkgndManager = (byte)RawEventPriority.StatusChanged,
}

internal enum NacMessageId : byte
{
    DeviceEvent = (byte)RawEventPriority.StatusChanged,
}

internal static class BitExtensions
{
    /// <summary>
    /// The number of bits up to the highest set bit (0 for 0): RetrieveUserConfig walks the bits of
    /// a flag word from there down.
    /// </summary>
    public static int BitCount(this int value) => 32 - System.Numerics.BitOperations.LeadingZeroCount((uint)value);
}
