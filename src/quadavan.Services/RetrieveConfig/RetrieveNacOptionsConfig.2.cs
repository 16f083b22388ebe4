/*
 * Reads the options block for one DGP group with a single ReadUnitRAM request and keeps one
 * record. DecodePacket parses the fixed-layout reply and renames the controller row when a NAC
 * model reports a different name. It then merges the options into the NacGroupedData loaded from
 * the stored group configuration, a loader that derived decoders also use. The DGP number comes
 * from the StartUid device number throughout.
 */
using Microsoft.EntityFrameworkCore;
using System.Text;
using System.Text.Json;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using quadavan.ServiceCore.Api;

namespace quadavan.Services.RetrieveConfig;

internal class RetrieveNacOptionsConfig : RetrieveCommonSingleConfig
{
    /// <summary>
    /// Sent as the second request byte; derived classes replace it with their own sub header.
    /// </summary>
    protected GalbevexProtocol.SubHeader _subHeader;
    public RetrieveNacOptionsConfig(ICommsConnection commsConnection) : base(commsConnection)
    {
        _header = GalbevexProtocol.Header.CHIP_INFO_HEADER;
        _subHeader = GalbevexProtocol.SubHeader.DGP_GROUP_OPTIONS;
    }

    private string _name = "";

    /// <summary>
    /// The parent is the main-controller device whose number is the StartUid's device number, not
    /// its parent number.
    /// </summary>
    protected override string GetParentUid()
    {
        int dgpNo = UidHelper.GetDeviceNumber(_msg.StartUid);

        return UidHelper.BuildDeviceUid(
            DeviceType.MAIN_CONTROLLER, _controllerData.Id, dgpNo);
    }

    protected override string GetDeviceName(byte[] packet)
    {
        // Offset 56 is where DecodePacket's field sequence reaches the name: 3 + 2 option bytes +
        // 12 alarm bytes + 3 bus 1 bytes + 16 key bytes + 2 bus 2 bytes + 16 key bytes + 2 mode
        // bytes.
        _name = TcUtility.GetName(packet, 56, 30);
        return _name;
    }

    /// <summary>
    /// Takes the first config joined to an undeleted main-controller device under this controller
    /// at the DGP's address. If the config is missing, empty or deserializes to null, a new
    /// NacGroupedData is returned, so callers always get an object to set properties on.
    /// </summary>
    protected NacGroupedData LoadNacGroupedData()
    {
        int dgpNo = UidHelper.GetDeviceNumber(_msg.StartUid);

        // Initialize from DB or create new NacGroupedData
        var nacChildConfig = _dbContext.Devices.Join(
            _dbContext.DeviceConfigs,
            dev => dev.Id,
            cfg => cfg.DeviceId,
            (dev, cfg) => new { dev, cfg })
            .Where(h => h.dev.ParentId == _controllerData.Id
            && h.dev.Type == DeviceType.MAIN_CONTROLLER
            && h.dev.Address == dgpNo && !h.dev.IsDeleted)
            .Select(h => new { h.cfg.ConfigData }).FirstOrDefault();

        if (nacChildConfig != null && !string.IsNullOrEmpty(nacChildConfig.ConfigData))
        {
            return JsonSerializer.Deserialize<NacGroupedData>(
                nacChildConfig.ConfigData) ?? new NacGroupedData();
        }
        else
        {
            return new NacGroupedData();
        }
    }


    protected override string DecodePacket(byte[] packet)
    {
        NacOptionsData nacOptionsData = new();
        int index = 3;

        // Assuming packet holds data in some byte array
        nacOptionsData.RelayController = TcUtility.GetByte(packet, ref index, 0);
        nacOptionsData.ControllerOptions = TcUtility.GetByte(packet, ref index, 0);

        // Extracting 4 bytes to form a UInt32 for TamperRelay
        nacOptionsData.TamperRelay = TcUtility.GetUInt32NacDevice(packet, index);
        // GetUInt32NacDevice takes a fixed offset rather than advancing the index, so the index is
        // moved past the four bytes by hand.
        index += 4;

        // Extracting 4 bytes to form a UInt32 for MainFail
        nacOptionsData.MainFail = TcUtility.GetUInt32NacDevice(packet, index);
        index += 4;

        // Extracting 4 bytes to form a UInt32 for LowBattery
        nacOptionsData.LowBattery = TcUtility.GetUInt32NacDevice(packet, index);
        index += 4;

        nacOptionsData.EolResistor = TcUtility.GetByte(packet, ref index, 0);
        nacOptionsData.Bus1Format = TcUtility.GetByte(packet, ref index, 0);
        nacOptionsData.Bus1Baud = TcUtility.GetByte(packet, ref index, 0);

        // Continue with additional Byte values and UTF8 strings
        byte utfLength = 16;
        nacOptionsData.Bus1EncKey = TcUtility.GetName(packet, index, utfLength);
        index += utfLength;

        nacOptionsData.Bus2Format = TcUtility.GetByte(packet, ref index, 0);
        nacOptionsData.Bus2Baud = TcUtility.GetByte(packet, ref index, 0);
        nacOptionsData.Bus2EncKey = TcUtility.GetName(packet, index, utfLength);
        index += utfLength;

        nacOptionsData.SirenMode = TcUtility.GetByte(packet, ref index, 0);
        nacOptionsData.DuressMode = TcUtility.GetByte(packet, ref index, 0);

        _name = Encoding.UTF8.GetString(packet, index, 30).Trim('\0');
        // Only NAC models rename the controller row, and only when IsNameDifferent reports a
        // change; the cache clear then runs in the background without being awaited.
        if (TcUtility.IsNACModel(_controllerData.Model))
        {
            var entity = _dbContext.Devices.FirstOrDefault(item => item.Id == _controllerData.Id);
            if (entity != null && IsNameDifferent(entity.Name, _name))
            {
                entity.Name = _name;
                _dbContext.Devices.Update(entity);
                _dbContext.SaveChanges();
                // Start the cache clearing in background
                _ = Task.Run(async () => await EventServiceClient.ClearDeviceCacheAsync(entity.DeviceUid));
            }
        }

        // Only OptionsData is replaced; other groups read from the stored configuration stay as
        // they were.
        NacGroupedData nacGroupedData = LoadNacGroupedData();
        nacGroupedData.OptionsData = nacOptionsData;

        return JsonSerializer.Serialize(nacGroupedData);
    }

    public override async Task<ErrorCode> ExecuteCommandAsync()
    {
        if (_header == GalbevexProtocol.Header.NONE)
        {
            return ErrorCode.DEVICE_UID_ENTERYPOINT_INVALID;
        }

        int dgpNumber = UidHelper.GetDeviceNumber(_msg.StartUid);

        var packet = new List<byte>
        {
            (byte)_header,
            (byte)_subHeader
        };

        // The command frame is ReadUnitRAM, the payload length (2), the header and the sub header;
        // for DGP numbers other than 16 it is then passed to AddUnitShellHeader with that number.
        var cmdPacket = new List<byte>
        {
            (byte)GalbevexProtocol.Command.ReadUnitRAM,
            (byte)packet.Count
        };
        cmdPacket.AddRange(packet);
        if (dgpNumber != 16)
        {
            GalbevexProtocol.AddUnitShellHeader(cmdPacket, dgpNumber);
        }

        var responsePacket = await SendToController(cmdPacket.ToArray());
        if (responsePacket == null)
        {
            return ErrorCode.RESPONSE_TIMEOUT;
        }

        // Only the first parsed record is stored, and an empty parse still reports SUCCESS.
        var oPktArray = ParseResponsePacket(responsePacket);
        if (oPktArray.Count > 0)
        {
            await StoreRecord(oPktArray[0]);
        }

        return ErrorCode.SUCCESS;
    }

    protected override int GetConfigSubType(byte[] d)
    {
        // Every options record uses config sub type 0.
        return 0;
    }
}
