/*
 * Recalls RAS unit status from the controller and turns the one status byte of each 0x63 reply
 * into a set of events queued against that RAS. RAS units that pass the encryption rule, and
 * report SmartLink software installed but switched off, are collected in _respondedRases. Once the
 * base pass finishes, each collected unit gets a version request, and every matching reply raises
 * a RasVersion event with the version text. A single StatusRequestComplete event closes the
 * request.
 */
using TecomProtocol = quadavan.ServiceCore.Shared.TecomProtocol;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading.Tasks;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Applications;
using quadavan.ServiceCore.Messages;
using quadavan.Services.RetrieveConfig;
using static quadavan.ServiceCore.Shared.TecomProtocol;

namespace quadavan.Services.RecallStatus
{
    [Config(DeviceType.Ras)]
    class RecallRasStatus : BaseRecallStatus
    {
        /// <summary>
        /// UIDs added by ProcessRecallResponse and read back by ExecuteCommandAsync, which sends
        /// one version request per entry.
        /// </summary>
        protected readonly List<string> _respondedRases;
        /// <summary>
        /// When true, unencrypted RAS units can also qualify for a version request and skip the
        /// No_Encryption_RasTypeSet event.
        /// </summary>
        protected bool _skipEncryptionCheck;

        public RecallRasStatus(ICommsConnection commsConnection)
          : base(commsConnection)
        {
            this._skipEncryptionCheck = false;
            this._header = Header.RasStatus;
            this._statusLength = 1;
            this._respondedRases = new List<string>();
        }

        protected virtual List<byte> BuildRequestVersionPacket(string uid)
        {
            List<byte> data = new List<byte>() { 0x23, 0x00 }; // Version Length
            // The RAS number is recovered from the UID, so it must be a UID in the form GetRasUid
            // builds.
            int rasNo = UidHelper.GetDeviceNumber(uid);
            TecomProtocol.AddRasUnitShellHeader(data, rasNo);

            return data;
        }

        public override async Task<ErrorCode> ExecuteCommandAsync()
        {
            // Suppresses the base completion event; StatusRequestComplete is raised once, after all
            // version replies are handled.
            this._skipRaisingCompleteEvent = true;
            ErrorCode erc = await base.ExecuteCommandAsync();

            // The list is filled during the base pass, so it must come after that call.
            for (int i = 0; i < this._respondedRases.Count; i++)
            {
                string uid = this._respondedRases[i];
                List<byte> versionPacket = this.BuildRequestVersionPacket(uid);
                byte[] response = await this.SendToController(versionPacket.ToArray());

                // Only a reply with 0x24 at index 5 raises an event; any other reply for that unit
                // is ignored.
                if (TcUtility.GetByte(response, 5, 0) == 0x24)
                {
                    // The version text is read from index 8 with a length argument of 12 and sent
                    // as OtherInfo.
                    string version = TcUtility.GetName(response, 8, 12);
                    EventCosInfo eventCosInfo = new EventCosInfo();
                    eventCosInfo.DeviceUid = uid;
                    eventCosInfo.EventCode = EventCode.RasVersion;
                    eventCosInfo.ControllerId = UidHelper.GetControllerId(uid);

                    eventCosInfo.EventInfoData = new EventInfoData();
                    eventCosInfo.EventInfoData.OtherInfo = version;
                    await EventServiceClient.RaiseEventAsync(eventCosInfo);
                }
            }

            await this.RaiseRequestingEventAsync(EventCode.StatusRequestComplete);

            return erc;
        }

        /// <summary>
        /// Virtual, so subclasses can map a RAS number to a different UID.
        /// </summary>
        protected virtual string GetRasUid(int rasNo)
        {
            return UidHelper.BuildDeviceUid(DeviceType.Ras, this._controllerData.Id, rasNo);
        }

        protected override async Task ProcessRecallResponse(byte[] response)
        {
            if (TcUtility.GetByte(response, 0, 0) == 0x63)
            {
                // Byte 2 holds the RAS number and byte 3 holds the status bits.
                int offset = 2;
                int rasNo = TcUtility.GetByte(response, ref offset, 0);
                string dbDeviceUid = this.GetRasUid(rasNo);
                int ss = TcUtility.GetByte(response, ref offset, 0);
                List<EventCode> events = new List<EventCode>();

                bool hasSmartLinkSoftware = TcUtility.IsBitSet(ss, 0);
                events.Add(hasSmartLinkSoftware ? EventCode.SmartLinkSoftwareInstalled : EventCode.SmartLinkSoftwareNotInstalled);

                // The on/off state is reported only when the software is installed.
                if (hasSmartLinkSoftware)
                    events.Add(TcUtility.IsBitSet(ss, 1) ? EventCode.SmartLinkSoftwareOn : EventCode.SmartLinkSoftwareOff);

                events.Add(TcUtility.IsBitSet(ss, 2) ? EventCode.MasCrcOk : EventCode.MasCrcBad);
                events.Add(TcUtility.IsBitSet(ss, 3) ? EventCode.RasCrcOk : EventCode.RasCrcBad);

                events.Add(TcUtility.IsBitSet(ss, 4) ? EventCode.Encrypted : EventCode.Unencrypted);

                // For example, ss = 0x1D (bits 0, 2, 3 and 4 set, bit 1 clear) gives Installed,
                // Off, MasCrcOk, RasCrcOk and Encrypted, so that unit is queued for a version
                // request.
                bool rasIsEncrypted = events.Contains(EventCode.Encrypted);

                if (rasIsEncrypted || this._skipEncryptionCheck)
                {
                    if (events.Contains(EventCode.SmartLinkSoftwareInstalled) && events.Contains(EventCode.SmartLinkSoftwareOff))
                        this._respondedRases.Add(dbDeviceUid);
                }
                else
                    events.Add(EventCode.No_Encryption_RasTypeSet);

                // Every decoded event for this RAS, including the unencrypted marker, is queued in
                // one call.
                await EventServiceClient.AddMultiStatusChangedToQueue(dbDeviceUid, events);
            }
        }
    }
}
