/*
 * Retrieves the assigned DGP configuration for a NAC, then asks each enabled DGP of certain models
 * for its options. ExecuteCommandAsync runs the base retrieval first and then
 * RetriveSubDgpOptions. That method sets _nestedUnitShell and _subDgpNo before each nested
 * request. Those fields steer GetCurrentRecord and AddUnitShellHeader, while DecodePacket picks a
 * decoder from the response header. Options replies are merged into the DGP record already saved
 * in DeviceConfigs.
 */
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using Abp.Domain.Repositories;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.RetrieveConfig;

internal class RetrieveNacAssignedDgpConfig : RetrieveSubHeaderDeviceConfig
{
    /// <summary>
    /// Set by RetriveSubDgpOptions. While true, record numbers and request wrapping follow the
    /// sub-DGP path.
    /// </summary>
    private bool _nestedUnitShell = false;
	/// <summary>
	/// Holds the address of the DGP being queried, and stays -1 until the first nested request.
	/// </summary>
	private int _subDgpNo = -1;

	public RetrieveNacAssignedDgpConfig(ICommsConnection commsConnection) : base(commsConnection, true)
    {
        _header = GalbevexProtocol.Header.CONFIGURATION;
        _subHeader = GalbevexProtocol.SubHeader.ASSIGNED_DGP;
    }

    protected override string GetDeviceName(byte[] packet)
    {
		return TcUtility.GetName(packet, 8, 30);
	}

	protected override string DecodePacket(byte[] packet)
	{
        string json = string.Empty;
        // Configuration responses must also carry the ASSIGNED_DGP subheader at byte 2.
        // DGP_UNIT_SHELL responses go to the options decoder, and any other header yields an empty
        // string.
        var responseHeader = TcUtility.GetByte(packet, 0);
        if (responseHeader == (byte)(GalbevexProtocol.Header.CONFIGURATION))
        {
            var responseSubHeader = TcUtility.GetByte(packet, 2);
            if (responseSubHeader == (byte)(GalbevexProtocol.SubHeader.ASSIGNED_DGP))
            {
				json = DecodeAssignedDgpPacket(packet);
			}
        }
        else if(responseHeader == (byte)GalbevexProtocol.Header.DGP_UNIT_SHELL)
        {
            json = DecodeSubDgpOptionsDgpPacket(packet);
		}

		return json;
	}

    protected override int GetCurrentRecord(byte[] packet)
    {
        if (_nestedUnitShell)
        {
            // During nested requests, the record is the DGP address set before sending, not the
            // one the base reads from the packet.
            return _subDgpNo;
        }
        return base.GetCurrentRecord(packet);
	}
    
    protected string DecodeAssignedDgpPacket(byte[] packet)
    {
        var nacData = new NacAssignedDgpData();
        int index = 4;
        nacData.Device = TcUtility.GetByte(packet, ref index);
        nacData.DeviceModel = TcUtility.GetUInt16(packet, ref index);
        nacData.Options = TcUtility.GetByte(packet, ref index);

        // Bit 0 of Options is the enabled flag, and the same bit later selects which DGPs are
        // queried.
        var value = (nacData.Options & 0x01) > 0;
        _deviceEnabled = value;

        return JsonSerializer.Serialize(nacData);
	}

    protected string DecodeSubDgpOptionsDgpPacket(byte[] packet)
    {
        var dgpOptions = new DgpOptionsData();
        int index = 2;
        dgpOptions.EolResistor = TcUtility.GetByte(packet, ref index);
        dgpOptions.InputResetTimer = TcUtility.GetByte(packet, ref index);
        dgpOptions.SirenMode = TcUtility.GetByte(packet, ref index);
        dgpOptions.InputExpTypes = TcUtility.GetByte(packet, ref index);

		// The uid combines the controller and parent numbers from StartUid with _subDgpNo. The
		// DGP's stored JSON gains DgpOptions and is returned whole. If no row or no config exists,
		// the result is null.
		int controllerId = UidHelper.GetControllerId(_msg.StartUid);
		int parentNo = UidHelper.GetParentNumber(_msg.StartUid);
        string uid = UidHelper.BuildDeviceUid(DeviceType.DATAGATHERPANEL, controllerId, parentNo, _subDgpNo);
        var dgpConfig = (from dev in _dbContext.Devices
					 join cfg in _dbContext.DeviceConfigs on dev.Id equals cfg.DeviceId
					 where dev.DeviceUid == uid && dev.IsDeleted == false
					 select new { ConfigData = cfg.ConfigData }).FirstOrDefault();
		
        if(dgpConfig != null && !string.IsNullOrEmpty(dgpConfig.ConfigData))
        {
            var jsonString = dgpConfig.ConfigData;
            var nacData = JsonSerializer.Deserialize<NacAssignedDgpData>(jsonString);
            if(nacData != null)
            {
                nacData.DgpOptions = dgpOptions;
			}
            return JsonSerializer.Serialize(nacData);
		}

		return null;
	}

	public override async Task<ErrorCode> ExecuteCommandAsync()
	{
		// The sub-DGP pass runs only after a successful base retrieval. Any exception it throws
		// becomes RetrieveFailure.
		var result = await base.ExecuteCommandAsync();
        if (result == ErrorCode.Success)
        {
			try
			{
                result = await RetriveSubDgpOptions();
			}
			catch(Exception)
			{
                result = ErrorCode.RetrieveFailure;
			}
		}
		return result;
	}

	protected override bool IsValidResponse(IList<byte> payload, IList<byte> response)
    {
        // Requests starting with _header use the base check. Nested requests only need the first
        // byte to match.
        if (payload.ElementAt(0) == (int)_header)
        {
            return base.IsValidResponse(payload, response);
        }
        return payload.ElementAt(0) == response.ElementAt(0);
	}

	private async Task<ErrorCode> RetriveSubDgpOptions()
    {
		ErrorCode result = ErrorCode.Success;
		int controllerId = UidHelper.GetControllerId(_msg.StartUid);
		int parentNo = UidHelper.GetParentNumber(_msg.StartUid);
		// Candidates are active DGPs under this controller whose uid starts
		// "{type}.{controller}.{parent}.", for example "{type}.5.2." for controller 5 and parent
		// 2.
		var devices = (from dev in _dbContext.Devices
					   join cfg in _dbContext.DeviceConfigs on dev.Id equals cfg.DeviceId
					   where ((DeviceType)dev.Type == DeviceType.DATAGATHERPANEL) &&
						dev.ParentId == controllerId &&
						dev.DeviceUid.StartsWith($"{(byte)DeviceType.DATAGATHERPANEL}.{controllerId}.{parentNo}.") &&
						dev.IsDeleted == false
					   select new { dev, cfg.ConfigData }).ToList();
		foreach (var device in devices)
        {
            if (string.IsNullOrEmpty(device.ConfigData))
            {
                continue;
            }

            var nacData = JsonSerializer.Deserialize<NacAssignedDgpData>(device.ConfigData);

            if (nacData != null && 
                ((nacData.Options & 0x01) > 0) &&   // Enabled
				((DgpModel)nacData.DeviceModel == DgpModel.AIRDGP || (DgpModel)nacData.DeviceModel == DgpModel.TECOMDGP)
				)
            {
                List<byte> packet = new List<byte>();
				packet.Add((byte)GalbevexProtocol.Header.DGP_UNIT_SHELL);
                if(device.dev.Address == null)
                {
                    // A DGP without an address stops the loop, and any remaining DGPs are not
                    // queried.
                    return ErrorCode.RecordNotFound;
				}

                // An address of 3 gives 3 - 1 + 0x80 = 0x82.
                packet.Add((byte)(device.dev.Address - 1 + 0x80));
				// Both fields are set before the request so that GetCurrentRecord and
				// AddUnitShellHeader see them while it runs.
				_nestedUnitShell = true;
                _subDgpNo = device.dev.Address.Value;
                await RetrieveConfigDataAsync(packet);
			}
		}

        return result;
	}

	protected override void AddUnitShellHeader(List<byte> packet)
	{
        if( _nestedUnitShell )
        {
            // Count and subCommand are taken before any insert. Nine bytes form three layers, and
            // each length counts the bytes after its own length byte. With count 4, the lengths
            // are 11, 8 and 5.
            int count = packet.Count;
			int parentNo = UidHelper.GetParentNumber(_msg.StartUid);
			byte subCommand = packet[3];
            packet.Insert(0, (byte)GalbevexProtocol.Header.UNIT_SHELL);
			packet.Insert(1, (byte)(count + 7));
			packet.Insert(2, (byte)(parentNo - 1 + 0x80));
			packet.Insert(3, (byte)GalbevexProtocol.Header.UNIT_SHELL);
			packet.Insert(4, (byte)(count + 4));
			packet.Insert(5, subCommand);
			packet.Insert(6, (byte)GalbevexProtocol.Header.RS485_UNIT_SHELL);
			packet.Insert(7, (byte)(count + 1));
			packet.Insert(8, (byte)0);
		}
		else
        {
            base.AddUnitShellHeader(packet);
		}
	}
}
