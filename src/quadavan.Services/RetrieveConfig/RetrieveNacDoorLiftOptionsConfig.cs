/*
 * Base for the per-device NAC option handlers. It holds the DGP number and the shared grouped door
 * and lift objects, which the caller sets before running so each subclass can add its section.
 */
using quadavan.Entities;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.RetrieveConfig
{
    internal class RetrieveNacDoorLiftOptionsConfig(ICommsConnection commsConnection) : RetrieveSubHeaderDeviceConfig(commsConnection, false)
    {
        public int DgpNumber { get; set; }

        public NacDoorGroupedData CombinedDoorOptions { get; set; }

        public NacLiftGroupedData CombinedLiftOptions { get; set; }

        /// <summary>
        /// Maps record numbers to door numbers the same way RetrieveNacDoorLiftConfig does.
        /// </summary>
        protected override string GetDeviceUid(DeviceType deviceType, int recordNo)
        {
            var dgpNumber = UidHelper.GetParentNumber(_msg.StartUid);
            int doorNumber = recordNo;
            if (dgpNumber != 16)
            {
                doorNumber = ServiceCoreConsts.NacStartDoorNo(dgpNumber) + (recordNo - 1);
            }
            return UidHelper.BuildDeviceUid(deviceType, _controllerData.Id, doorNumber);
        }
    }
}
