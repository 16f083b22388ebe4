/*
 * Reads the full configuration of a TC34K or AC38 panel by issuing a fixed sequence of per-type
 * retrieval requests against the controller named in the incoming message. ExecuteCommandAsync
 * drives the sequence: an AC38 first raises a read-started event, then doors, areas, users,
 * outputs, inputs and the other record types are requested in order. DGP macros are requested once
 * per DGP device found in the database under that controller. Pathway models also get the expander
 * requests, and the run ends by handing control to the inherited users retrieval.
 */
using Abp.Dependency;
using Abp.Domain.Uow;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using quadavan.Common;
using quadavan.Entities;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCommon.Shared;

namespace quadavan.Services.RetrieveConfig
{
    /// <summary>
    /// Both attributes register this class for the two panel device types, so either panel type
    /// gets the same full-read sequence.
    /// </summary>
    [ConfigAttribute(DeviceType.PanelTC34K)]
    [ConfigAttribute(DeviceType.PanelAC38)]
    class RetrieveAllPanelConfig : RetrieveAllUsersConfig
    {
        public RetrieveAllPanelConfig(ICommsConnection commsConnection) : base(commsConnection) { }

        /// <summary>
        /// Finds the DGP-family devices stored in the database under the controller taken from
        /// _msg.StartUid, and issues one macro request per qualifying device. It returns true
        /// whatever the individual requests do.
        /// </summary>
        private async Task<bool> RetrieveDgpMacroConfigAsync(DeviceType deviceType, int min, int max)
        {
            var dgpUids = (from x in _dbContext.Devices
                           join cfg in _dbContext.DeviceConfigs
                                       on x.Id equals cfg.DeviceId
                           where x.Type >= (int)DeviceType.Dgp && x.Type <= (int)DeviceType.DgpRelayOutput
                                 && x.ParentId == UidHelper.GetControllerId(_msg.StartUid)
                                 && x.IsDeleted == false
                           select new
                           {
                               x.DeviceUid,
                               cfg.ConfigData
                           });

            // ToArray reads the rows into memory before the loop, so each awaited request runs
            // after the query has finished rather than while it is being enumerated.
            if (dgpUids.Any())
            {
                var deviceData = dgpUids.ToArray();
                foreach (var item in deviceData)
                {
                    var dgpt = UidHelper.GetDeviceType(item.DeviceUid);
                    var dgpNumber = UidHelper.GetDeviceNumber(item.DeviceUid);
                    // The type is taken again from the device UID rather than from the row's Type
                    // column. Keypads, expander DGPs, expander relay DGPs and any type outside the
                    // Dgp..DgpRelayOutput range are skipped.
                    if (dgpt is DeviceType.KeyPad or DeviceType.ExpDgp or DeviceType.ExpDgpRelay or not (>= DeviceType.Dgp and <= DeviceType.DgpRelayOutput))
                    {
                        continue;
                    }
                        
                    // The DGP number parsed from the UID picks which DGP's macro records are
                    // requested.
                    await RetrieveDgpMacroDataAsync(deviceType, dgpNumber, min, max);
                }
            }

            return true;
        }

        /// <summary>
        /// Each retrieval is awaited before the next starts, so requests reach the panel one type
        /// at a time in the order written here.
        /// </summary>
        public async override Task<ErrorCode> ExecuteCommandAsync()
        {
            UidHelper.GetDeviceNumber(_msg.StartUid);
            // Only the AC38 raises the read-started status event; a TC34K goes straight to the
            // requests.
            if (UidHelper.GetDeviceType(_msg.StartUid) is DeviceType.PanelAC38)
            {
                await UpdateControllerStatusEvent(EventCode.ControllerReadConfigStatusStarted);
            }

            /* Doors */
            await RetrieveConfigAsync(DeviceType.AccessPoint, 1, 32);

            /* Areas */
            await RetrieveConfigAsync(DeviceType.AreaConfig, 1, 99);

            /* Users */
            await RetrieveConfigAsync(DeviceType.Pin, 1, 1008); //Note user number count in the doc is wrong (1008)

            /* Outputs */
            await RetrieveConfigAsync(DeviceType.Output, 1, 512);

            /* PC - Input */
            await RetrieveConfigAsync(DeviceType.PcLogicalInput, 1, 128);

            /* Multisense Logical inputs */
            await RetrieveConfigAsync(DeviceType.Input, 1, 100);

            /* Multisense Physical inputs */
            await RetrieveConfigAsync(DeviceType.InputPhysicalDevice, 1, 3);

            /* Relays */
            await RetrieveConfigAsync(DeviceType.Relay, 1, 10);

            /* Groups */
            await RetrieveTimezoneAndHolidayConfigAsync();

            /* Area Links */
            await RetrieveConfigAsync(DeviceType.AreaLinkConfig, 1, 99);

            /* Auto Access Secure */
            await RetrieveConfigAsync(DeviceType.AutoAccessSecureConfig, 1, 16);

            /* Output Group */
            await RetrieveConfigAsync(DeviceType.OutputGroupConfig, 1, 32);

            /* Group Links */
            await RetrieveConfigAsync(DeviceType.GroupLinkConfig, 1, 8);

            /* Tc Rights - Read only */
            await RetrieveConfigAsync(DeviceType.TcRight, 1, 255);

            /* Comms */
            await RetrieveConfigAsync(DeviceType.Comms, 1, 1);

            /* Let the rule read */
            await RetrieveConfigAsync(DeviceType.Rule, 1, 32);

            /* Panel Config */
            await RetrieveConfigAsync(DeviceType.PanelConfig, 1, 48);

            await RetrieveDgpMacroConfigAsync(DeviceType.MacroConfig, 1, 48);

            // The expander requests are sent only when the controller data loaded for this panel
            // reports the Pathway model.
            if(_controllerData.Model is PanelModel.Pathway)
            {
                /* Expander commands*/
                await RetrieveConfigAsync(DeviceType.ExpGenaralConfig, 1, 5);

                /* ExpOutput*/
                await RetrieveConfigAsync(DeviceType.ExpOutput, 1, 120);

                /* ExpInput*/
                await RetrieveConfigAsync(DeviceType.ExpInput, 1, 8);

                /* ExpTCRight*/
                await RetrieveConfigAsync(DeviceType.ExpTcRight, 1, 254);
            }

            /* Siren */
            await RetrieveConfigAsync(DeviceType.Siren, 0, 0);

            /* Tamper */
            await RetrieveConfigAsync(DeviceType.Tamper, 0, 0);

            /* Input Numbers */
            await RetrieveConfigAsync(DeviceType.PinInput, 0, 0);

            /* Area Number */
            await RetrieveConfigAsync(DeviceType.AreaNumber, 0, 0);

            /* Schedule Numbers */
            await RetrieveConfigAsync(DeviceType.ScheduleNumber, 0, 0);

            /*Time Numbers*/
            await RetrieveConfigAsync(DeviceType.TimeNumber, 0, 0);

            /*DayGroup Numbers*/
            await RetrieveConfigAsync(DeviceType.DayGroupNumber, 0, 0);

            /*Holiday List Numbers*/
            await RetrieveConfigAsync(DeviceType.HolidayListNumber, 0, 0);

            /*Holiday Numbers*/
            await RetrieveConfigAsync(DeviceType.HolidayNumber, 0, 0);

            // Like the siren, tamper and number-list requests above it, this uses 0 to 0 as the
            // range instead of a span of record numbers.
            await RetrieveConfigAsync(DeviceType.PanelModemConfig, 0, 0);

            // The inherited users retrieval runs last, after every panel-specific request has
            // completed.
            await base.ExecuteCommandAsync(); //Update Devslice

            // Success is returned once all awaited calls have finished; their individual outcomes
            // are not checked here.
            return ErrorCode.Success;
        }

        /// <summary>
        /// Raises the event against the panel's own device UID, built with number 0 and the
        /// controller id. Reason is passed through as OtherInfo and is null unless a caller
        /// supplies it.
        /// </summary>
        private async Task UpdateControllerStatusEvent(EventCode eventCode, string reason = null)
        {
            var uid = UidHelper.BuildDeviceUid(DeviceType.Panel, 0, _controllerData.Id);
            await EventServiceClient.RaiseEventAsync(new EventCosInfo()
            {
                DeviceUid = uid,
                EventCode = eventCode,
                ControllerId = _controllerData.Id,
                RegionId = _controllerData.RegionId,
                EventInfoData = new EventInfoData
                {
                    OtherInfo = reason
                }
            });

        }

        /// <summary>
        /// Sends a single range request whose start and end UIDs differ only in the record number.
        /// For example, DGP 3 with min 1 and max 48 asks for records 1 through 48 on DGP 3 of this
        /// controller. It always returns true.
        /// </summary>
        private async Task<bool> RetrieveDgpMacroDataAsync(DeviceType deviceType, int dgpNo, int min, int max)
        {
            await PanelCommsServiceClient.RetrieveConfigRequestAsync(UidHelper.BuildDeviceUid(deviceType, _controllerData.Id, dgpNo, min),
                                                                        UidHelper.BuildDeviceUid(deviceType, _controllerData.Id, dgpNo, max));
            return true;
        }
    }
}
