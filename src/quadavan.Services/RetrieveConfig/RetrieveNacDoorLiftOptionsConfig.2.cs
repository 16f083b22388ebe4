/*
 * Base for per-subheader door and lift option handlers: the caller sets DgpNumber and a grouped
 * options object, then runs the command, and derived decoders fill in their part.
 */
using quadavan.ServiceCore.Shared;
using static quadavan.ServiceCore.Shared.TecomProtocol;
using quadavan.ServiceCommon.Shared;

namespace quadavan.Services.RetrieveConfig;

internal class RetrieveNacDoorLiftOptionsConfig : RetrieveSubHeaderDeviceConfig
{
    public RetrieveNacDoorLiftOptionsConfig(ICommsConnection commsConnection) :
        base(commsConnection, true)
    {
    }

    public int DgpNumber { get; set; }
    public NacDoorGroupedData? CombinedDoorOptions { get; set; }
    public NacLiftGroupedData? CombinedLiftOptions { get; set; }

    /// <summary>
    /// Same numbering as RetrieveNacDoorLiftConfig, with the DGP taken from _msg.StartUid: DGP 3
    /// record 1 gives 8 + 17 = 25.
    /// </summary>
    protected override string GetDeviceUid(DeviceType deviceType, int recordNo)
    {
        var dgp = UidHelper.GetParentNumber(_msg.StartUid);
        var doorLiftNo = recordNo;
        if (dgp != 16)
        {
            doorLiftNo = ((dgp - 1) * 4) + 17 + (recordNo - 1);
        }

        return UidHelper.BuildDeviceUid(deviceType, _controllerData.Id, doorLiftNo);
    }
}
