/*
 * Sends grouped NAC controller configuration held as JSON. The encode step deserializes it into
 * NacGroupedData and packs the common DGP options; for NAC models it drops that buffer and flags
 * the controller as DGP-polled instead. When the base command then succeeds on a plain Download
 * with that flag set, ExecuteCommandAsync packs and sends the options, advanced options and mode
 * packets. It then walks eight NAC module types, giving each module DownloadAll and each matching
 * sub-device Download. The deserialized data lives in a field, so the encode step must run on the
 * same instance first, and each stage runs only while the previous error code allows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.Entities;
using quadavan.Services.RetrieveConfig;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.SendConfig
{
    [Config(DeviceType.NACGroupedData)]
    internal class SendNacControllerOptionsConfig : SendDgpConfig
    {
        /// <summary>
        /// Written by EncodeConfigDataAsync and read by ExecuteCommandAsync; left unchanged when
        /// configData is null, and while it is null the follow-up sends are skipped.
        /// </summary>
        private NacGroupedData? _nacGroupedData;

        public SendNacControllerOptionsConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
        }

        protected override Task<IList<byte[]>> EncodeConfigDataAsync(string? configData)
        {
            if (configData != null)
            {
                _nacGroupedData = JsonSerializer.Deserialize<NacGroupedData>(configData);
                if (_nacGroupedData != null && _nacGroupedData.CommonDgpOptions != null)
                {
                    byte[]? buffer = PackCommonDgpOptions(_nacGroupedData.CommonDgpOptions);
                    
                    // For NAC models the packed common options are discarded: the returned list
                    // holds one null entry and the controller packets are sent later by
                    // ExecuteCommandAsync.
                    if (TcUtility.IsNACModel(_nodeType))
                    {
                        _isDgpPolled = true;
                        buffer = null;
                    }

                    return Task.FromResult<IList<byte[]>>(new List<byte[]> { buffer });
                }
            }
            // Null config, JSON that deserializes to null, or missing CommonDgpOptions all yield a
            // null task rather than an empty list.
            return null!;
        }

        private async Task<ErrorCode> SendConfigAsync(DeviceType deviceType, int dgpNo)
        {
            ErrorCode erc = ErrorCode.Success;
            // A null handler skips both the module and its sub-devices and reports Success.
            var configHandler = SendConfigFactory.Instance.GetSendConfigHandler(deviceType, _commsConnection);

            if (configHandler != null)
            {
                // 1. Destination Module
                string moduleUid = UidHelper.BuildDeviceUid(deviceType, _controllerId, dgpNo, 0);
                // The module itself is addressed by a UID built with sub-number 0 and gets
                // DownloadAll before any of its sub-devices are sent.
                var configData = new SendConfigMsg
                {
                    ConfigCommand = ConfigCommand.DownloadAll,
                    DeviceUid = moduleUid
                };
                await configHandler.SetParameterAsync(configData);
                erc = await configHandler.ExecuteCommandAsync();

                // 2. Sub-devices
                if (erc == ErrorCode.Success)
                {
                    IQueryable<string> deviceQuery;
                    // For ExGPIO at DGP number 16 the query gathers funkey screen modules of both
                    // sizes instead of ExGPIO devices.
                    if (deviceType == DeviceType.ExGPIO && dgpNo == 16)
                    {
                        deviceQuery = _dbContext.Devices.Where(dev => dev.ParentId == _controllerId && ((int)dev.Type == (int)DeviceType.NACFunkeyScreenModule16 || (int)dev.Type == (int)DeviceType.NACFunkeyScreenModule32) && !dev.IsDeleted).OrderBy(dev => dev.Address).Select(dev => dev.DeviceUid);
                    }
                    else
                    {
                        deviceQuery = _dbContext.Devices.Where(dev => dev.ParentId == _controllerId && dev.Type == deviceType && !dev.IsDeleted).OrderBy(dev => dev.Address).Select(dev => dev.DeviceUid);
                    }

                    // ToList runs the query once, giving every non-deleted device of the type
                    // under this controller ordered by Address, before the awaited sends begin.
                    List<string> deviceList = deviceQuery.ToList();
                    foreach (string deviceUid in deviceList)
                    {
                        // Only devices whose parent number matches this DGP are sent; with dgpNo
                        // 3, a device whose UID parent number is 5 is skipped.
                        if (UidHelper.GetParentNumber(deviceUid) == dgpNo)
                        {
                            var operationData = new SendConfigMsg
                            {
                                ConfigCommand = ConfigCommand.Download,
                                DeviceUid = deviceUid
                            };
                            await configHandler.SetParameterAsync(operationData);
                            erc = await configHandler.ExecuteCommandAsync();
                            // The last result is returned; a code the helper treats as continuable
                            // lets the loop carry on to the next device.
                            if (!ErrorCodeHelper.CheckErrorCodeAndContinue(erc))
                            {
                                break;
                            }
                        }
                    }
                }
            }
            return erc;
        }

        public override async Task<ErrorCode> ExecuteCommandAsync()
        {
            ErrorCode erc = await base.ExecuteCommandAsync();

            // The follow-up runs only for a successful plain Download (Options 0) on a controller
            // the encode step flagged as DGP-polled, with grouped data still held.
            if (erc == ErrorCode.Success && _msg.ConfigCommand == ConfigCommand.Download && _msg.Options == 0 && _isDgpPolled && _nacGroupedData != null)
            {
                if (_sendDgpPacket)
                {
                    await Task.Delay(DgpOnlineWaitTime);
                }

                List<byte[]> packetsToSend = new();
                // The DGP number taken from the command's UID addresses every packet and module
                // sent below.
                int dgpNo = UidHelper.GetDeviceNumber(_msg.DeviceUid);

                if (_nacGroupedData.OptionsData != null)
                {
                    packetsToSend.Add(PackOptionsData(_nacGroupedData.OptionsData, dgpNo));
                }

                if (_nacGroupedData.AdvancedOptionsData != null)
                {
                    packetsToSend.Add(PackAdvancedOptionsData(_nacGroupedData.AdvancedOptionsData, dgpNo));
                }
                
                if (_nacGroupedData.CommonDgpOptions != null)
                {
                    packetsToSend.Add(PackNacModeData(_nacGroupedData.CommonDgpOptions, dgpNo));
                }

                // Packets go in the order options, advanced options, mode; the first failure stops
                // the remaining packets.
                foreach (var packet in packetsToSend)
                {
                    erc = await SendPacketToController(packet.ToList());
                    if (erc != ErrorCode.Success) break;
                }

                // Trigger downstream modules for NAC base and all expansion modules
                if (ErrorCodeHelper.CheckErrorCodeAndContinue(erc))
                {
                    // Each module type runs only if the previous result passes
                    // CheckErrorCodeAndContinue, so a stopping error skips every later type and is
                    // what gets returned.
                    erc = await SendConfigAsync(DeviceType.NACModule16,dgpNo);
                }
                if (ErrorCodeHelper.CheckErrorCodeAndContinue(erc))
                {
                    erc = await SendConfigAsync(DeviceType.NACModule32,dgpNo);
                }
                if (ErrorCodeHelper.CheckErrorCodeAndContinue(erc))
                {
                    erc = await SendConfigAsync(DeviceType.NACModule64,dgpNo);
                }
                if (ErrorCodeHelper.CheckErrorCodeAndContinue(erc))
                {
                    erc = await SendConfigAsync(DeviceType.NACScreenModule,dgpNo);
                }
                if (ErrorCodeHelper.CheckErrorCodeAndContinue(erc))
                {
                    erc = await SendConfigAsync(DeviceType.NACInputModule16,dgpNo);
                }
                if (ErrorCodeHelper.CheckErrorCodeAndContinue(erc))
                {
                    erc = await SendConfigAsync(DeviceType.NACInputModule32,dgpNo);
                }
                if (ErrorCodeHelper.CheckErrorCodeAndContinue(erc))
                {
                    erc = await SendConfigAsync(DeviceType.NACRemoteConnectModule16,dgpNo);
                }
                if (ErrorCodeHelper.CheckErrorCodeAndContinue(erc))
                {
                    erc = await SendConfigAsync(DeviceType.NACRemoteConnectModule32,dgpNo);
                }
            }

            return erc;
        }

        protected override string GetDeviceName()
        {
            // For NAC models the name comes from the controller's own device record, or is empty
            // when that record is missing.
            if (TcUtility.IsNACModel(_nodeType))
            {
                var controller = _dbContext.Devices.FirstOrDefault(d => d.Id == _controllerId);
                return controller == null ? string.Empty : controller.Name;
            }
            return base.GetDeviceName();
        }

        private byte[] PackOptionsData(NacOptionsData optionsData, int dgpNo)
        {
            List<byte> payload = new();

            payload.Add(optionsData.RelayController);
            payload.Add(optionsData.ControllerOptions);

            TcUtility.AddNacDevice(payload, (int)optionsData.TamperRelay);
            TcUtility.AddNacDevice(payload, (int)optionsData.MainFail);
            TcUtility.AddNacDevice(payload, (int)optionsData.LowBattery);

            payload.Add(optionsData.EolResistor);
            payload.Add(optionsData.Bus1Format);
            payload.Add(optionsData.Bus1Baud);
            // Both bus encryption keys are written through AddString with length 16, and the
            // device name with length 30.
            byte keyLen = 16;
            TcUtility.AddString(payload, optionsData.Bus1EncKey, keyLen);

            payload.Add(optionsData.Bus2Format);
            payload.Add(optionsData.Bus2Baud);
            TcUtility.AddString(payload, optionsData.Bus2EncKey, keyLen);

            payload.Add(optionsData.SirenMode);
            payload.Add(optionsData.DuressMode);
            // GetDeviceName queries the database for NAC models, so each options packet costs a
            // lookup.
            TcUtility.AddString(payload, GetDeviceName(), 30);

            return PackNacPacket(payload, dgpNo, TecomProtocol.SubHeader.NacUnitModeDefinition1_ID).ToArray();
        }

        protected virtual List<byte> PackNacPacket(List<byte> payload, int dgpNo, TecomProtocol.SubHeader subHeader)
        {
            // Layout is shell header byte, length byte, sub-header, payload; the length counts the
            // sub-header plus payload, so a 7-byte payload gives 8, and the byte cast wraps once
            // that sum passes 255.
            List<byte> packet = new()
            {
                TecomProtocol.Header.NacUnitShell.Byte(),
                (byte)(payload.Count + 1),
                (byte)subHeader
            };
            packet.AddRange(payload);

            // NAC16IP and NAC2000 panels get the packet as built; every other model has
            // AddUnitShellHeader applied with the DGP number.
            if (_nodeType != PanelModel.NAC16IP && _nodeType != PanelModel.NAC2000)
            {
                TecomProtocol.AddUnitShellHeader(packet, dgpNo);
            }

            return packet;
        }

        private byte[] PackAdvancedOptionsData(NacAdvancedOptionsData advancedOptionsData, int dgpNo)
        {
            List<byte> payload = new();
            // Payload order is interlock timer, transformer size, battery size, long access motor
            // delay, then options.
            TcUtility.AddUInt16(payload, advancedOptionsData.InterlockTimer);
            payload.Add(advancedOptionsData.TransformerSize);
            payload.Add(advancedOptionsData.BatterySize);
            TcUtility.AddUInt16(payload, advancedOptionsData.LongAccessMotorDelay);
            payload.Add(advancedOptionsData.Options);

            return PackNacPacket(payload, dgpNo, TecomProtocol.SubHeader.NacEventDuressConfiguration).ToArray();
        }

        private byte[] PackNacModeData(DgpData controllerModeData, int dgpNo)
        {
            List<byte> payload = new();
            // Mode is cast to one byte and Model to an unsigned 16-bit value, so enum values
            // outside those ranges are truncated by the casts.
            payload.Add((byte)controllerModeData.Mode);
            TcUtility.AddUInt16(payload, (ushort)controllerModeData.Model);

            return PackNacPacket(payload, dgpNo, TecomProtocol.SubHeader.NacControllerModelConfigure).ToArray();
        }
    }
}
