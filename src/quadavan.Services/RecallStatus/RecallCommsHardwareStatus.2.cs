/*
 * Recalls the firmware name of a communications expander and reports it as a
 * DeviceFirmwareInformation event. SetParameterAsync sets _currentExpander from the start UID, and
 * ExecuteCommandAsync skips the recall on NAC models or when that number is 1 or less.
 * RetrieveStatusDataAsync then replaces _currentExpander with the first payload byte and sends a
 * request only when the matching device record exists and is enabled. AddUnitShellHeader addresses
 * that same expander. ProcessRecallResponse parses the name and builds the event UID from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using quadavan.EntityFrameworkCore;
using quadavan.Entities;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Models;
using quadavan.ServiceCore.Shared;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.RecallStatus
{
    [Config(DeviceType.CommsHardwareStatus)]
    internal class RecallCommsHardwareStatus : BaseRecallStatus
    {
        /// <summary>
        /// Expander number shared by request addressing, the database lookup and the event UID;
        /// RetrieveStatusDataAsync overwrites the value set in SetParameterAsync.
        /// </summary>
        private int _currentExpander;

        public RecallCommsHardwareStatus(ICommsConnection commsConnection)
            : base(commsConnection)
        {
            _header = GalbevexProtocol.Header.RecallCommsHardwareType;
            _statusLength = 34;
        }

        public override async Task SetParameterAsync(RetrieveDeviceMsg msg)
        {
            await base.SetParameterAsync(msg);
            _currentExpander = UidHelper.GetDeviceNumber(_msg.StartUid);
        }

        protected override async Task ProcessRecallResponse(byte[] response)
        {
            // Responses with any other header are ignored without raising an event.
            if (response.GetByte(0) != (byte)_header)
            {
                return;
            }
            int j = 3;
            // The name length sits at index 3 and the read moves j past it, so the name starts at
            // index 4.
            byte commsNameLength = response.GetByte(ref j);
            string commsHardwareName = response.GetName(j, commsNameLength);

            string deviceUid = UidHelper.BuildDeviceUid(DeviceType.CommsHardwareStatus, _controllerData.Id, _currentExpander);
            var cosInfo = new EventCosInfo()
            {
                DeviceUid = deviceUid,
                EventCode = EventCode.DeviceFirmwareInformation,
                ControllerId = _controllerData.Id,
                EventInfoData = new EventInfoData()
                {
                    OtherInfo = commsHardwareName
                }
            };
            await EventServiceClient.RaiseEventAsync(cosInfo);
        }

        public override Task<ErrorCode> ExecuteCommandAsync()
        {
            // Communication hardware firmware information is not returned if not present on panel
            if (TcUtility.IsNACModel(_commsConnection.GetConnectionInfo().Model) || _currentExpander <= 1)
            {
                // Reports success without sending anything, so callers see no error for a missing
                // expander.
                return Task.FromResult(ErrorCode.Succeeded);

            }
            return base.ExecuteCommandAsync();
        }

        protected override void AddUnitShellHeader(List<byte> packet)
        {
            // Unit addresses are offset per expander, e.g. expander 2 gives 112 + 2 - 1 = 113.
            GalbevexProtocol.AddUnitShellHeader(packet, 112 + _currentExpander - 1);
        }

        protected override async Task<int> RetrieveStatusDataAsync(List<byte> payload)
        {
            // Only the first payload byte is used; ElementAt throws if the payload is empty.
            _currentExpander = payload.ElementAt(0);
            using (var db = quadavanServiceDbContext.CreateDbContext())
            {

                var commHardwareInfo = db.Devices.FirstOrDefault(x => x.DeviceUid == UidHelper.BuildDeviceUid(DeviceType.CommsHardwareStatus, _controllerData.Id, _currentExpander));

                var enabled = commHardwareInfo?.Enabled;
                // A missing record (null) or a disabled one sends no request, but the expander
                // number is still returned.
                if (enabled.HasValue)
                {
                    if (enabled.Value)
                    {
                        // The caller's payload is replaced by this single request byte before
                        // calling the base.
                        var payloadData = new List<byte> { 18 };
                        await base.RetrieveStatusDataAsync(payloadData);
                    }
                }
            }
            // Returns the expander number, not the base method's result.
            return _currentExpander;
        }
    }
}
