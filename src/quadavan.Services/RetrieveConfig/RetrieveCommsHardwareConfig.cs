/*
 * Reads comms hardware configuration from a panel for a range of device numbers, decodes each
 * reply by its interface type into one shared group object, and returns that object as JSON.
 * ExecuteCommandAsync picks one of two request paths. Discovery4 panels at version 200 or later
 * get one request per location and interface type. Other panels get one request per record, plus a
 * follow-up for a second SIM. The group object is cleared before each record. After a run with no
 * error, a range spanning records 1 to 3 also checks for the memory expander and adds or removes
 * its device row.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.Entities;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using quadavan.Services.RetrieveConfig.Interfaces;
using static quadavan.ServiceCore.Shared.TecomProtocol;

namespace quadavan.Services.RetrieveConfig
{
	[Config(DeviceType.CommsHardware)]
	class RetrieveCommsHardwareConfig : RetrieveBaseConfig, IRetrieveCommand
	{
		/// <summary>
		/// Set by the CH Plus SIM decoder when SIM 1 arrives, then read and cleared by the CH Plus
		/// loop, which sends one extra request for SIM 2.
		/// </summary>
		bool _buildSecondSimRequest = false;
		/// <summary>
		/// True when the requested range covers records 1 through 3; only then is the memory
		/// expander checked after a run with no error.
		/// </summary>
		bool _isAll = false;
		/// <summary>
		/// Each decoder fills only its own part of this object and then serialises all of it. The
		/// JSON for a record therefore also carries the parts decoded earlier for that record,
		/// until the loops clear them.
		/// </summary>
		CommsHardwareGroupData _commsHardwareGroupData = new CommsHardwareGroupData();

		public RetrieveCommsHardwareConfig(ICommsConnection commsConnection) : base(commsConnection)
		{
			_header = Header.CommsHardware;
		}

		public override async Task SetParameterAsync(RetrieveDeviceMsg msg)
		{
			await base.SetParameterAsync(msg);
			// Example: StartUid device 1 and EndUid device 3 give true; start 2 and end 3 give
			// false, because start is above 1.
			_isAll = !(UidHelper.GetDeviceNumber(_msg.StartUid) > 1) && !(UidHelper.GetDeviceNumber(_msg.EndUid) < 3);
		}

		protected override string? GetDeviceName(byte[] packet)
		{
			var deviceNo = GetCurrentRecord(packet);

			// Names come out as "CommsHardware-Onboard", or for records 2 and 3 as USB1/USB2 or
			// Exp1/Exp2; e.g. record 3 on a Discovery4 at version 200 gives "CommsHardware-USB2".
			// Other numbers get null.
			if (deviceNo == 1)
				return $"{DeviceType.CommsHardware}-Onboard";
			else if (deviceNo == 2 || deviceNo == 3)
			{
				// Same model and version test as ExecuteCommandAsync, so names match the request
				// path used.
				var isUsb3 = _controllerData.Model == PanelModel.Discovery4 && _controllerData.VersionNumber >= 200;
				return $"{DeviceType.CommsHardware}-{(isUsb3 ? "USB" : "Exp")}{deviceNo - 1}";
			}

			return null;
		}

		protected override string? DecodePacket(byte[] packet)
		{
			// Stored in the group data so the JSON shows which layout its settings came from.
			var iType = (SubHeader)TcUtility.GetByte(packet, 3, 0);
			_commsHardwareGroupData.InterfaceType = (byte)iType;

			// An interface type not listed below falls through and returns this empty string
			// rather than null.
			string? data = string.Empty;

			switch (iType)
			{
				case SubHeader.OnBoardInterfaceType: // onboard
				case SubHeader.EthernetInterfaceType:
				case SubHeader.OnBoard4GInterfaceType:
					data = DecodeOnBoardInterfaceSettingsData(packet);
					break;

				case SubHeader.RS232InterfaceType:
				case SubHeader.EthernetPlusInterfaceType:
				case SubHeader.WiFiInterfaceType: // onboard expansion wifi
					data = DecodeRS232EthernetWifiInterfaceSettingsData(packet);
					break;

				case SubHeader.SimInterfaceType: // single sim original
				case SubHeader.SimPlusInterfaceType: // dual sim plus rs232
				case SubHeader.SimPlusEthernetInterfaceType: // dual sim plus ethernet
					data = DecodeChPlusSimInterfaceSettingsData(packet);
					break;

				case SubHeader._4GInterfaceType: // 4G Sim
					data = DecodeDiscovery4GInterfaceSettingsData(packet);
					break;

				case SubHeader.WiFiInterfaceType2: // Discovery wifi
					data = DecodeDiscoveryWifiInterfaceSettingsData(packet);
					break;

				case SubHeader.SerialInterfaceType: // discovery serial
					data = DecodeDiscoverySerialInterfaceSettingsData(packet);
					break;

				case SubHeader.EthernetInterfaceType2: // discovery ethernet
					data = DecodeDiscoveryEthernetInterfaceSettingsData(packet);
					break;
			}

			return data;
		}

		/// <summary>
		/// Layout from DataC: five single-byte flags and options, address, gateway and netmask, a
		/// 16-byte name, then two DNS addresses.
		/// </summary>
		private string? DecodeOnBoardInterfaceSettingsData(byte[] packet)
		{
			var oData = new OnBoardInterfaceSettingsData();
			var offset = (int)RetrieveOffset.DataC;

			oData.ModemFlags = TcUtility.GetByte(packet, ref offset);
			oData.SerialPortRate = TcUtility.GetByte(packet, ref offset);
			oData.SerialOptions = TcUtility.GetByte(packet, ref offset);
			oData.USBFlags = TcUtility.GetByte(packet, ref offset);
			oData.EthernetFlags = TcUtility.GetByte(packet, ref offset);
			oData.IPAddress = TcUtility.GetIpAddress(packet, ref offset);
			oData.GatewayIP = TcUtility.GetIpAddress(packet, ref offset);
			oData.Netmask = TcUtility.GetIpAddress(packet, ref offset);
			// GetName takes the offset by value, so the offset is moved past the 16 name bytes by
			// hand; without this the DNS addresses would be read from the name.
			oData.EthernetName = TcUtility.GetName(packet, offset, 16);
			offset += 16;
			oData.Dns1IP = TcUtility.GetIpAddress(packet, ref offset);
			oData.Dns2IP = TcUtility.GetIpAddress(packet, ref offset);

			_commsHardwareGroupData.OnBoardData = oData;

			return JsonSerializer.Serialize(_commsHardwareGroupData);
		}

		/// <summary>
		/// Layout from DataC: serial rate and options, then an onboard Ethernet block and a WiFi
		/// block, each a flag byte and three addresses, then a 32-byte SSID and a 32-byte
		/// passphrase.
		/// </summary>
		private string? DecodeRS232EthernetWifiInterfaceSettingsData(byte[] packet)
		{
			var oData = new RS232EthernetWifiInterfaceSettingsData();
			var offset = (int)RetrieveOffset.DataC;

			oData.SerialPortRate = TcUtility.GetByte(packet, ref offset);
			oData.SerialOptions = TcUtility.GetByte(packet, ref offset);
			oData.OnBoardEthernetFlags = TcUtility.GetByte(packet, ref offset);
			oData.OnBoardIPAddress = TcUtility.GetIpAddress(packet, ref offset);
			oData.OnBoardGatewayIP = TcUtility.GetIpAddress(packet, ref offset);
			oData.OnBoardNetmask = TcUtility.GetIpAddress(packet, ref offset);
			oData.WifiEthernetFlags = TcUtility.GetByte(packet, ref offset);
			oData.WifiIPAddress = TcUtility.GetIpAddress(packet, ref offset);
			oData.WifiGatewayIP = TcUtility.GetIpAddress(packet, ref offset);
			oData.WifiNetmask = TcUtility.GetIpAddress(packet, ref offset);
			oData.WifiSSID = TcUtility.GetName(packet, offset, 32);
			offset += 32;
			oData.WifiPassphrase = TcUtility.GetName(packet, offset, 32);

			_commsHardwareGroupData.RS232EthernetWifiData = oData;
			return JsonSerializer.Serialize(_commsHardwareGroupData);
		}

		/// <summary>
		/// Reads four length-prefixed fields and leaves offset just past the password, so callers
		/// can keep reading. GetBCDPin advances offset itself; the name fields are advanced by
		/// their length bytes. Example: an APN length byte of 8 moves offset 9 bytes in all. The
		/// password is stored only in its CryptoPrivate.Encrypt form.
		/// </summary>
		private SimSettingData GetSimSettingData(byte[] packet, ref int offset)
		{
			var settingData = new SimSettingData();

			var pinLength = TcUtility.GetByte(packet, ref offset);
			settingData.SimPIN = TcUtility.GetBCDPin(packet, ref offset, pinLength);

			var nameLength = TcUtility.GetByte(packet, ref offset);
			settingData.SimAPN = TcUtility.GetName(packet, offset, nameLength);
			offset += nameLength;

			var userNameLength = TcUtility.GetByte(packet, ref offset);
			settingData.SimUsername = TcUtility.GetName(packet, offset, userNameLength);
			offset += userNameLength;

			var passwordLength = TcUtility.GetByte(packet, ref offset);
			settingData.SimPassword = CryptoPrivate.Encrypt(TcUtility.GetName(packet, offset, passwordLength));
			offset += passwordLength;

			return settingData;
		}

		/// <summary>
		/// The first data byte is the SIM number. SIM 1 is added to the list and returns null, so
		/// no JSON is produced for it alone. When SIM 2 arrives it is appended and the JSON carries
		/// both SIMs.
		/// </summary>
		private string? DecodeChPlusSimInterfaceSettingsData(byte[] packet)
		{
			var offset = (int)RetrieveOffset.DataC;
			var simNumber = TcUtility.GetByte(packet, ref offset);

			var simData = GetSimSettingData(packet, ref offset);
			simData.SimNumber = simNumber;

			_buildSecondSimRequest = (simNumber == 1);

			// Authentication and flags are read only when the packet has bytes left after the SIM
			// fields; otherwise they and _deviceEnabled stay as they were.
			if (offset < packet.Length)
			{
				simData.SimAuthentication = TcUtility.GetByte(packet, ref offset);
				var simFlags = TcUtility.GetByte(packet, ref offset);
				_deviceEnabled = ((simFlags & (byte)SimFlags.Enabled) != 0);
			}

			// Created on demand because both loops set SimsData to null before every record.
			if (_commsHardwareGroupData.SimsData == null) _commsHardwareGroupData.SimsData = new List<SimSettingData>();

			if (simNumber == 1)
			{
				_commsHardwareGroupData.SimsData.Add(simData);
				return null;
			}

			_commsHardwareGroupData.SimsData.Add(simData);
			return JsonSerializer.Serialize(_commsHardwareGroupData);
		}

		/// <summary>
		/// One packet holds both SIMs, each SIM block followed by its authentication byte. Shared
		/// flags and four SIM toggle schedule bytes follow. Unlike the CH Plus path, JSON is
		/// returned straight away.
		/// </summary>
		private string? DecodeDiscovery4GInterfaceSettingsData(byte[] packet)
		{
			if (_commsHardwareGroupData.SimsData == null) _commsHardwareGroupData.SimsData = new List<SimSettingData>();

			var offset = (int)RetrieveOffset.DataC;
			var simData = GetSimSettingData(packet, ref offset);
			simData.SimNumber = 1;
			_commsHardwareGroupData.SimsData.Add(simData);

			simData.SimAuthentication = TcUtility.GetByte(packet, ref offset);

			simData = GetSimSettingData(packet, ref offset);
			simData.SimNumber = 2;
			_commsHardwareGroupData.SimsData.Add(simData);
			simData.SimAuthentication = TcUtility.GetByte(packet, ref offset);

			var simFlags = TcUtility.GetByte(packet, ref offset);
			// The Enabled bit of the shared SIM flags sets whether the device is treated as
			// enabled.
			_deviceEnabled = ((simFlags & (byte)SimFlags.Enabled) != 0);
			_commsHardwareGroupData.SimFlags = simFlags;

			_commsHardwareGroupData.SimToggleFrequency = TcUtility.GetByte(packet, ref offset);
			_commsHardwareGroupData.SimToggleDayOfWeek = TcUtility.GetByte(packet, ref offset);
			_commsHardwareGroupData.SimToggleTimeHour = TcUtility.GetByte(packet, ref offset);
			_commsHardwareGroupData.SimToggleTimeMinute = TcUtility.GetByte(packet, ref offset);

			return JsonSerializer.Serialize(_commsHardwareGroupData);
		}

		public async Task<ErrorCode> ExecuteCommandAsync()
		{
			ErrorCode erc = ErrorCode.NoError;

			// Discovery4 at version 200 or later uses per-interface requests; every other model or
			// version uses the CH Plus request per record.
			if (_controllerData.Model == PanelModel.Discovery4 && _controllerData.VersionNumber >= 200)
				erc = await ExecuteCommandDiscoveryAsync();
			else
				erc = await ExecuteCommandChPlusAsync();

			return erc;
		}

		/// <summary>
		/// Records run in order from StartUid to EndUid, and the first failing record stops the
		/// loop. Expander check, pruning and the event run only when every record succeeded.
		/// </summary>
		async Task<ErrorCode> ExecuteCommandDiscoveryAsync()
		{
			ErrorCode erc = ErrorCode.NoError;
			int startRec = UidHelper.GetDeviceNumber(_msg.StartUid);
			int endRec = UidHelper.GetDeviceNumber(_msg.EndUid);

			for (int idx = startRec; idx <= endRec; idx++)
			{
				// ensure, no mismatch what comming
				_commsHardwareGroupData.OnBoardData = null;
				_commsHardwareGroupData.RS232EthernetWifiData = null;
				_commsHardwareGroupData.SimsData = null;
				_commsHardwareGroupData.DiscoveryWifiData = null;

				erc = await RetrieveDiscoveryInterfaces(idx);

				if (erc != ErrorCode.NoError)
					break;
			}

			if (erc == ErrorCode.NoError)
			{
				if (_isAll == true)
					await RetrieveMemoryExpanderConfigDataAsync();

				RemoveRequestListNotInPanel();
				await RaiseRetrievingEventAsync(EventCode.Other, null);
			}

			return erc;
		}

		/// <summary>
		/// Each record is requested inside a do-while. A reply with SIM 1 sets
		/// _buildSecondSimRequest and leaves nextRec unchanged, so the loop repeats once for SIM 2.
		/// Trace: start 1, idx 1, nextRec 1. [header,1] returns SIM 1, so the flag is set and
		/// nextRec stays 1. [header,1,0x02] clears the flag, and nextRec becomes successEnd+1,
		/// ending the loop.
		/// </summary>
		async Task<ErrorCode> ExecuteCommandChPlusAsync()
		{
			ErrorCode erc = ErrorCode.NoError;
			try
			{
				int startRec = UidHelper.GetDeviceNumber(_msg.StartUid);
				int endRec = UidHelper.GetDeviceNumber(_msg.EndUid);
				int nextRec = startRec;

				for (int idx = startRec; idx <= endRec; idx++)
				{
					// ensure, no mismatch what comming
					_commsHardwareGroupData.OnBoardData = null;
					_commsHardwareGroupData.RS232EthernetWifiData = null;
					_commsHardwareGroupData.SimsData = null;
					_commsHardwareGroupData.DiscoveryWifiData = null;

					do
					{
						var packet = new List<byte>();

						// The flag is cleared here, at the moment the second-SIM request is built,
						// so only one follow-up is sent.
						if (_buildSecondSimRequest == true)
						{
							packet.Add((byte)_header); packet.Add((byte)idx);
							packet.Add((byte)0x02); // second sim
							_buildSecondSimRequest = false;
						}
						else
						{
							packet.Add((byte)_header); packet.Add((byte)idx);
						}

						// -1 ends this record's retries and moves to the next idx; any exception
						// instead ends all records through the catch below.
						var successEnd = await RetrieveConfigDataAsync(packet);
						if (successEnd == -1)
							break;

						// While a second SIM is still pending, nextRec keeps its old value, so the
						// do-while runs again for the same idx.
						if (_buildSecondSimRequest == false)
							nextRec = successEnd + 1;
					}
					while (nextRec <= idx);
				}
			}
			catch (Exception)
			{
				// Any exception from a record turns into this code and skips the expander check,
				// pruning and the event.
				erc = ErrorCode.RetrieveConfigurationFailed;
			}

			if (erc == ErrorCode.NoError)
			{
				if (_isAll == true)
					await RetrieveMemoryExpanderConfigDataAsync();

				RemoveRequestListNotInPanel();
				await RaiseRetrievingEventAsync(EventCode.Other, null);
			}

			return erc;
		}

		/// <summary>
		/// Sends a fixed two-byte request and acts only on the first parsed reply. A null reply or
		/// a reply that fails IsValidResponse throws. Only CH and CH Plus models are handled. When
		/// the byte at DataC is 2, a device row at address 4 is created if absent. Any other value
		/// deletes an existing row.
		/// </summary>
		async Task RetrieveMemoryExpanderConfigDataAsync()
		{
			var packet = new List<byte>();
			packet.Add((byte)0x7A); packet.Add(0);

			var responsePacket = await SendToController(packet.ToArray());
			if (responsePacket == null)
				throw new Exception($"{ErrorCode.RetrieveConfigurationFailed}");

			var responsePackets = ParseResponsePacket(responsePacket);
			if (responsePackets.Count > 0)
			{
				string iumUid;
				if (IsValidResponse(packet, responsePackets.ElementAt(0)) == false)
				{
					_logger?.LogError("Invadlid response. Request and response mismatched");
					throw new Exception($"{ErrorCode.RetrieveConfigurationFailed}");
				}

				var rData = responsePackets.ElementAt(0);
				var offset = (int)RetrieveOffset.DataA;
				PanelModel controllerType = (PanelModel)TcUtility.GetByte(rData, offset);

				// The address 4 used in this UID matches the Address given to the new device row
				// below.
				iumUid = UidHelper.BuildDeviceUid(DeviceType.CommsHardware, _controllerData.Id, 4);

				if (controllerType == PanelModel.CH || controllerType == PanelModel.CHPlus)
				{
					var device = await _dbContext.Devices.FirstOrDefaultAsync(x => x.DeviceUid == iumUid);
					offset = (int)RetrieveOffset.DataC;
					if (TcUtility.GetByte(rData, offset) == 2)
					{
						if (device == null)
						{
							var device1 = new Device();
							device1.CreationTime = DateTime.Now;
							device1.DeviceUid = iumUid;
							device1.ParentId = _controllerData.Id;
							device1.Type = DeviceType.CommsHardware;
							device1.Name = "Memory expander module";
							device1.Address = 4;
							device1.Enabled = true;
							device1.RegionId = _controllerData.RegionId;
							device1.SiteId = _controllerData.SiteId;
							device1.TenantId = _controllerData.TenantId;

							_dbContext.Devices.Add(device1);
							// Saved before the region map insert, which needs device1.Id.
							_dbContext.SaveChanges();

							if (_controllerData.RegionId != null)
							{
								// A separate context runs the raw insert. Its {0}..{4}
								// placeholders are passed as parameters by ExecuteSqlRawAsync, and
								// the two times are passed as formatted text.
								using var context = quadavanServiceDbContext.CreateDbContext();
								await context.Database.ExecuteSqlRawAsync(
								   "insert into UmsRegionMap (MapType, PrimaryId, RegionId, CreationTime, CreatorUserId, LastModificationTime) values " +
								   "({0}, {1}, {2}, {3}, null, {4})",
								   2, device1.Id, _controllerData.RegionId, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));

								await context.SaveChangesAsync();
							}
						}
					}
					else
					{
						if (device != null)
						{
							_dbContext.RemoveRange(device);
							_dbContext.SaveChanges();
						}
					}
				}
			}
		}

		async Task<ErrorCode> RetrieveDiscoveryInterfaces(int i)
		{
			// Record 1 is the onboard location and records 2 and 3 are USB locations; any other
			// number sends nothing and counts as success.
			if (i == 1)
			{
				// onboard
				return await RetrieveDiscoveryOnboardInterfaces();
			}
			else if (i == 2 || i == 3)
			{
				// usb
				return await RetrieveDiscoveryUsbInterfaces(i);
			}

			return ErrorCode.NoError;
		}

		async Task<ErrorCode> RetrieveDiscoveryOnboardInterfaces()
		{
			// Serial is requested only if the Ethernet request succeeded, and the first error is
			// returned.
			var erc = await RetrieveDiscoveryInterfaceAsync(1, (byte)SubHeader.EthernetInterfaceType2);

			if (erc == ErrorCode.NoError)
				erc = await RetrieveDiscoveryInterfaceAsync(1, (byte)SubHeader.SerialInterfaceType);

			return erc;
		}

		async Task<ErrorCode> RetrieveDiscoveryUsbInterfaces(int i)
		{
			// All four are requested; a failure of any of them is returned.
			var erc = ErrorCode.NoError;
			if (await RetrieveDiscoveryInterfaceAsync((byte)i, (byte)SubHeader.EthernetInterfaceType2) != ErrorCode.NoError) erc = ErrorCode.RetrieveConfigurationFailed;
			if (await RetrieveDiscoveryInterfaceAsync((byte)i, (byte)SubHeader.SerialInterfaceType) != ErrorCode.NoError) erc = ErrorCode.RetrieveConfigurationFailed;
			if (await RetrieveDiscoveryInterfaceAsync((byte)i, (byte)SubHeader._4GInterfaceType) != ErrorCode.NoError) erc = ErrorCode.RetrieveConfigurationFailed;
			if (await RetrieveDiscoveryInterfaceAsync((byte)i, (byte)SubHeader.WiFiInterfaceType2) != ErrorCode.NoError) erc = ErrorCode.RetrieveConfigurationFailed;
			return erc;
		}

		/// <summary>
		/// Request bytes are header, location, interface type. The record count returned by
		/// RetrieveConfigDataAsync is not used here, and any exception becomes a failure code.
		/// </summary>
		async Task<ErrorCode> RetrieveDiscoveryInterfaceAsync(byte location, byte interfaceType)
		{
			var erc = ErrorCode.NoError;
			try
			{
				var packet = new List<byte>();
				packet.Add((byte)_header); packet.Add(location);
				packet.Add(interfaceType);

				var successEnd = await RetrieveConfigDataAsync(packet);
			}
			catch (Exception)
			{
				erc = ErrorCode.RetrieveConfigurationFailed;
			}

			return erc;
		}

		string? DecodeDiscoveryEthernetInterfaceSettingsData(byte[] packet)
		{
			// Same address and name layout as the onboard decoder, but it starts at the Ethernet
			// flag byte with no modem, serial or USB bytes before it.
			var oData = new OnBoardInterfaceSettingsData();
			var offset = (int)RetrieveOffset.DataC;

			oData.EthernetFlags = TcUtility.GetByte(packet, ref offset);
			oData.IPAddress = TcUtility.GetIpAddress(packet, ref offset);
			oData.GatewayIP = TcUtility.GetIpAddress(packet, ref offset);
			oData.Netmask = TcUtility.GetIpAddress(packet, ref offset);
			oData.EthernetName = TcUtility.GetName(packet, offset, 16);
			offset += 16;
			oData.Dns1IP = TcUtility.GetIpAddress(packet, ref offset);
			oData.Dns2IP = TcUtility.GetIpAddress(packet, ref offset);

			_commsHardwareGroupData.OnBoardData = oData;

			return JsonSerializer.Serialize(_commsHardwareGroupData);
		}

		string? DecodeDiscoverySerialInterfaceSettingsData(byte[] packet)
		{
			// Only serial rate and options are read; the other fields of the shared settings type
			// keep their defaults.
			var oData = new RS232EthernetWifiInterfaceSettingsData();
			var offset = (int)RetrieveOffset.DataC;

			oData.SerialPortRate = TcUtility.GetByte(packet, ref offset);
			oData.SerialOptions = TcUtility.GetByte(packet, ref offset);

			_commsHardwareGroupData.RS232EthernetWifiData = oData;
			return JsonSerializer.Serialize(_commsHardwareGroupData);
		}

		string? DecodeDiscoveryWifiInterfaceSettingsData(byte[] packet)
		{
			// An ad hoc block is followed by an infrastructure block. Each SSID and password is a
			// fixed 32 bytes, and the offset is moved past them by hand because GetName does not
			// advance it.
			var oData = new DiscoveryWifiInterfaceSettingsData();
			var offset = (int)RetrieveOffset.DataC;

			oData.Flags = TcUtility.GetByte(packet, ref offset);
			oData.AdHocSSID = TcUtility.GetName(packet, offset, 32); offset += 32;
			oData.AdHocPassword = TcUtility.GetName(packet, offset, 32); offset += 32;
			oData.AdHocSecurity = TcUtility.GetByte(packet, ref offset);
			oData.AdHocBaseIPAddress = TcUtility.GetIpAddress(packet, ref offset);
			oData.AdHocNetmask = TcUtility.GetIpAddress(packet, ref offset);

			oData.InfrastructureSSID = TcUtility.GetName(packet, offset, 32); offset += 32;
			oData.InfrastructurePassword = TcUtility.GetName(packet, offset, 32); offset += 32;
			oData.InfrastructureSecurity = TcUtility.GetByte(packet, ref offset);
			oData.InfrastructureBaseIPAddress = TcUtility.GetIpAddress(packet, ref offset);
			oData.InfrastructureNetmask = TcUtility.GetIpAddress(packet, ref offset);
			oData.InfrastructureGatewayIP = TcUtility.GetIpAddress(packet, ref offset);
			oData.InfrastructureDns1IP = TcUtility.GetIpAddress(packet, ref offset);
			oData.InfrastructureDns2IP = TcUtility.GetIpAddress(packet, ref offset);

			_commsHardwareGroupData.DiscoveryWifiData = oData;
			return JsonSerializer.Serialize(_commsHardwareGroupData);
		}
	}
}
