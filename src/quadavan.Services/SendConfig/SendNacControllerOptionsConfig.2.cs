/*
 * Sends NAC controller configuration and then cascades to the controller's child records.
 * EncodeConfigDataAsync keeps the deserialized grouped data in a field; for NAC models it sends no
 * common DGP packet and marks the DGP as polled instead. ExecuteCommandAsync runs the base send
 * first. On an update with zero options it then sends the options, advanced options and mode
 * packets, followed by each child device type in a fixed order. The cascade stops at the first
 * code that CheckErrorCodeAndContinue rejects.
 */
using System.Text.Json;
using quadavan.Entities;
using quadavan.Services.RetrieveConfig;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using static quadavan.ServiceCore.Shared.TecomProtocol;
using quadavan.ServiceCommon.Shared;

namespace quadavan.Services.SendConfig
{
	[Config(DeviceType.SendNacController)]
	internal class SendNacControllerOptionsConfig : SendDgpConfig
	{
		/// <summary>
		/// Stays null, and ExecuteCommandAsync then skips every follow-up packet, unless
		/// EncodeConfigDataAsync has deserialized the config data.
		/// </summary>
		private NacGroupedData _nacGroupedData;
		public SendNacControllerOptionsConfig(ICommsConnection commsConnection)
			   : base(commsConnection)
		{
		}

		protected override Task<IList<byte[]>> EncodeConfigDataAsync(string configData)
		{
			// Null input, or data without CommonDgpOptions, returns a null task rather than a
			// packet list.
			if (configData is not null)
			{
				_nacGroupedData = JsonSerializer.Deserialize<NacGroupedData>(configData);
				if (_nacGroupedData is not null && _nacGroupedData.CommonDgpOptions is not null)
				{
					var commonDgpOptions = PackCommonDgpOptions(_nacGroupedData.CommonDgpOptions);
					// For NAC models the packed options are discarded, so the list holds one null
					// entry; _isDgpPolled lets ExecuteCommandAsync send the NAC packets
					// afterwards.
					if (_nodeType.IsNACModel())
					{
						_isDgpPolled = true;
						commonDgpOptions = null;
					}
					return Task.FromResult((IList<byte[]>)new List<byte[]> { commonDgpOptions });
				}
			}
			return null;
		}

		/// <summary>
		/// Gets the handler for deviceType and sends an AddMultiple for the DGP-level UID. It then
		/// sends an Update, through the same handler, for each non-deleted child of the controller
		/// whose parent number equals dgpNo, in address order. A null handler returns NoError, so
		/// the cascade carries on.
		/// </summary>
		private async Task<ErrorCode> SendConfigAsync(DeviceType deviceType, int dgpNo)
		{
			ErrorCode erc = ErrorCode.NoError;
			var handler = SendConfigFactory.Instance.GetSendConfigHandler(deviceType, _commsConnection);
			if (handler is not null)
			{
				string deviceUid = UidHelper.BuildDeviceUid(deviceType, _controllerId, dgpNo, 0);
				var sendConfigMsg = new ServiceCore.Messages.SendConfigMsg
				{
					ConfigCommand = ServiceCore.Messages.ConfigCommand.AddMultiple,
					DeviceUid = deviceUid
				};
				await handler.SetParameterAsync(sendConfigMsg);
				erc = await handler.ExecuteCommandAsync();
				if (erc == ErrorCode.NoError)
				{
					IQueryable<string>? deviceUids = null;
					// For ACURD2 on DGP 16, ACURD2EXP devices are included as well, so both types
					// go out in one address-ordered pass.
					if (deviceType == DeviceType.ACURD2 && dgpNo == 16)
					{
						deviceUids = _dbContext.Devices.Where(dev => dev.ParentId == _controllerId && ((dev.Type == DeviceType.ACURD2) || (dev.Type == DeviceType.ACURD2EXP))
						&& !dev.IsDeleted).OrderBy(dev => dev.Address).Select(dev => dev.DeviceUid);
					}
					else
					{
						deviceUids = _dbContext.Devices.Where(dev => dev.ParentId == _controllerId && dev.Type == deviceType
						&& !dev.IsDeleted).OrderBy(dev => dev.Address).Select(dev => dev.DeviceUid);
					}

					// The query is materialized first; the parent-number filter then runs in
					// memory on each UID.
					foreach (var childUid in deviceUids.ToList())
					{
						if (UidHelper.GetParentNumber(childUid) == dgpNo)
						{
							var sendChildConfig = new ServiceCore.Messages.SendConfigMsg()
							{ ConfigCommand = ServiceCore.Messages.ConfigCommand.Update, DeviceUid = childUid };
							await handler.SetParameterAsync(sendChildConfig);
							erc = await handler.ExecuteCommandAsync();
							// A child failure stops the loop only when CheckErrorCodeAndContinue
							// rejects it; the last code is returned either way.
							if (!erc.CheckErrorCodeAndContinue())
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
			var erc = await base.ExecuteCommandAsync();
			if (erc == ErrorCode.NoError)
			{
				// Follow-up packets go out only for an Update with Options 0x00, after a polled
				// DGP, and when grouped data was decoded.
				if ((_msg.ConfigCommand == ServiceCore.Messages.ConfigCommand.Update) && (_msg.Options == 0x00) && _isDgpPolled && _nacGroupedData != null)
				{
					// When the DGP packet was sent, the method waits DgpOnlineWaitTime before
					// sending the follow-up packets.
					if (_sendDgpPacket)
					{
						await Task.Delay(DgpOnlineWaitTime);
					}
					var packets = new List<byte[]>();
					// The device number of the message UID serves as the DGP number for these
					// packets and for every child cascade.
					var dgpNo = UidHelper.GetDeviceNumber(_msg.DeviceUid);
					if (_nacGroupedData.OptionsData is not null)
					{
						packets.Add(PackOptionsData(_nacGroupedData.OptionsData, dgpNo));
					}
					if (_nacGroupedData.AdvancedOptionsData is not null)
					{
						packets.Add(PackAdvancedOptionsData(_nacGroupedData.AdvancedOptionsData, dgpNo));
					}
					if (_nacGroupedData.CommonDgpOptions is not null)
					{
						packets.Add(PackNacModeData(_nacGroupedData.CommonDgpOptions, dgpNo));
					}
					// Packets go in the order options, advanced options, mode, and any result
					// other than NoError stops the rest. This check is stricter than the
					// CheckErrorCodeAndContinue tests used for the cascade below.
					foreach (var packet in packets)
					{
						erc = await SendPacketToController(packet.ToList());
                        if (erc != ErrorCode.NoError)
                        {
                            break;
                        }
                    }
					// Each child type is sent only if the previous step's code passes
					// CheckErrorCodeAndContinue; the order here is the order in which the
					// controller receives them.
					if (erc.CheckErrorCodeAndContinue())
					{
						erc = await SendConfigAsync(DeviceType.NacDgp, dgpNo);
					}
					if (erc.CheckErrorCodeAndContinue())
					{
						erc = await SendConfigAsync(DeviceType.NacRas, dgpNo);
					}
					if (erc.CheckErrorCodeAndContinue())
					{
						erc = await SendConfigAsync(DeviceType.NacSubDgp, dgpNo);
					}
					//assigned ras
					if (erc.CheckErrorCodeAndContinue())
					{
						erc = await SendConfigAsync(DeviceType.NacAssignedRas, dgpNo);
					}
					//assigned dgp
					if (erc.CheckErrorCodeAndContinue())
					{
						erc = await SendConfigAsync(DeviceType.NacAssignedDgp, dgpNo);
					}
					if (erc.CheckErrorCodeAndContinue())
					{
						erc = await SendConfigAsync(DeviceType.GenericInput, dgpNo);
					}
					//alarm control
					if (erc.CheckErrorCodeAndContinue())
					{
						erc = await SendConfigAsync(DeviceType.NacAlarmControlLevel, dgpNo);
					}
					if (erc.CheckErrorCodeAndContinue())
					{
						erc = await SendConfigAsync(DeviceType.NacLineControlOverride, dgpNo);
					}
				}
			}
			return erc;
		}

		/// <summary>
		/// For NAC models the name comes from the controller's device row, and is empty if no row
		/// matches _controllerId.
		/// </summary>
		protected override string GetDeviceName()
		{
			if (_nodeType.IsNACModel())
			{
				var controllerDevice = _dbContext.Devices.FirstOrDefault(d => d.Id == _controllerId);
				if (controllerDevice is null)
				{
					return string.Empty;
				}
				return controllerDevice.Name;
			}
			return base.GetDeviceName();
		}

		private byte[] PackOptionsData(NacOptionsData optionsData, int dgpNo)
		{
			var payload = new List<byte>();
			payload.Add(optionsData.RelayController);
			payload.Add(optionsData.ControllerOptions);
			payload.AddNacDevice((int)optionsData.TamperRelay);
			payload.AddNacDevice((int)optionsData.MainFail);
			payload.AddNacDevice((int)optionsData.LowBattery);
			payload.Add(optionsData.EolResistor);
			payload.Add(optionsData.Bus1Format);
			payload.Add(optionsData.Bus1Baud);
			// Both bus encryption keys occupy a fixed 16-byte field.
			byte encryptionKeyLength = 16;
			payload.AddString(optionsData.Bus1EncKey, encryptionKeyLength);
			payload.Add(optionsData.Bus2Format);
			payload.Add(optionsData.Bus2Baud);
			payload.AddString(optionsData.Bus2EncKey, encryptionKeyLength);
			payload.Add(optionsData.SirenMode);
			payload.Add(optionsData.DuressMode);
			payload.AddString(GetDeviceName(), 30);
			return PackNacPacket(payload, dgpNo, SubHeader.E_OPTIONAL_DEVICE_DATA_PACKET).ToArray();
		}

		/// <summary>
		/// Frame layout: header, a length byte counting the sub-header plus the payload, the
		/// sub-header, then the payload. A 3-byte mode payload gives length 4. A unit shell header
		/// for dgpNo is added except for NACWireless and NACVirtual.
		/// </summary>
		protected virtual List<byte> PackNacPacket(List<byte> payload, int dgpNo, SubHeader subHeader)

		{
			var data = new List<byte>();
			data.Add((byte)Header.ENCRYPTED_CONFIG_COMMAND);
			data.Add((byte)(payload.Count + 1));
			data.Add((byte)subHeader);
			data.AddRange(payload);
			if (_nodeType != PanelModel.NACWireless && _nodeType != PanelModel.NACVirtual)
			{
				//Samurai does not accept shell header for generic dgp packets
				data.AddUnitShellHeader(dgpNo);
			}
			return data;
		}

		private byte[] PackAdvancedOptionsData(NacAdvancedOptionsData advancedOptionsData, int dgpNo)
		{
			var payload = new List<byte>();
			// Seven payload bytes: the interlock timer and the long access motor delay as 16-bit
			// values around two size bytes, then the options byte.
			payload.AddUInt16(advancedOptionsData.InterlockTimer);
			payload.Add(advancedOptionsData.TransformerSize);
			payload.Add(advancedOptionsData.BatterySize);
			payload.AddUInt16(advancedOptionsData.LongAccessMotorDelay);
			payload.Add(advancedOptionsData.Options);
			return PackNacPacket(payload, dgpNo, SubHeader.F_ADVANCED_CONTROLLER_OPTIONS).ToArray();
		}

		private byte[] PackNacModeData(DgpData controllerModeData, int dgpNo)
		{
			var payload = new List<byte>();
			// Mode as one byte, then model as a 16-bit value, three bytes in all.
			payload.Add((byte)controllerModeData.Mode);
			payload.AddUInt16((ushort)controllerModeData.Model);
			return PackNacPacket(payload, dgpNo, SubHeader.AC_PHYSICAL_TYPE_CONFIG).ToArray();
		}
	}
}
