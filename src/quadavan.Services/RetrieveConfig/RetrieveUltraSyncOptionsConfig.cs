/*
 * Reads a panel's UltraSync option settings through a series of formatted I/O requests and gathers
 * every decoded reply into one UltraSyncOptionsData object, which is returned as JSON. The panel
 * model and version choose between two request sequences and two reply layouts: Discovery panels
 * at version 200 or higher use one, and all other panels use the other. The same condition is
 * tested in DecodePacket and ExecuteCommandAsync, so requests and decoding always follow the same
 * layout. The decoders share state through _ultraSyncOptionsData and the stored comm path numbers.
 * Intermediate replies return null, and the final reply of each sequence returns the serialized
 * object.
 */
using System.Text.Json;
using quadavan.ServiceCore.Shared.Protocol;
using quadavan.ServiceCore.Shared;
using static quadavan.ServiceCore.Shared.TecomProtocol;
using quadavan.ServiceCore.Messages;

namespace quadavan.Services.RetrieveConfig;

[Config(DeviceType.UltraSyncOption)]
class RetrieveUltraSyncOptionsConfig : RetrieveCommonSingleConfig, IRetrieveCommand
{
    /// <summary>
    /// Ethernet and radio comm path numbers from the non-Discovery interface settings reply; zero
    /// means that path is disabled, and a nonzero value is later used to fetch that path's
    /// configuration.
    /// </summary>
    private byte _ethernetCommPath;
    private byte _radioCommPath;

    public RetrieveUltraSyncOptionsConfig(ICommsConnection commsConnection) : base(commsConnection)
    {
        // Header used by the non-Discovery sequence; DiscoveryExecuteCommandAsync replaces it with
        // its own header before sending.
        _header = Header.UltraSyncOptsDownloadRequest;
        // Created here because DecodeURLPacket appends to it on every port and URL reply, so
        // entries build up for as long as this instance lives.
        _ultraSyncOptionsData.PortAndUrlData = new List<UltraSyncPortAndUrlData>();
    }

    /// <summary>
    /// Accumulator filled in piece by piece by the decoders and serialized whole when the last
    /// reply arrives.
    /// </summary>
    private UltraSyncOptionsData _ultraSyncOptionsData = new UltraSyncOptionsData();

    protected override string DecodePacket(byte[] packet)
    {
        if (_controllerData.Model == PanelModel.Discovery && _controllerData.VersionNumber >= 200)
        {
            return DiscoveryDecodePacket(packet);
        }
        return ChPlusDecodePacket(packet);
    }

    private string ChPlusDecodePacket(byte[] packet)
    {
        // In this layout the sub-header is byte 4 and the data starts at byte 5; the Discovery
        // layout is two bytes shorter.
        SubHeader subType = (SubHeader)TcUtility.GetByte(packet, 4, 0);
        string resultString = string.Empty;

        switch (subType)
        {
            case SubHeader.UltraSyncInterfaceSettings:
                resultString = DecodeInterfaceSettingsPacket(packet);
                break;
            case SubHeader.UltraSyncPortAndUrlSite:
            case SubHeader.UltraSyncPortAndUrlUser:
            case SubHeader.UltraSyncPortAndUrlSingleSite:
            case SubHeader.UltraSyncPortAndUrlSingleUser:
                resultString = DecodeURLPacket(packet, 5, subType);
                break;
        }
        return resultString;
    }

    private string DiscoveryDecodePacket(byte[] packet)
    {
        // The sub-header is byte 2 and the data starts at byte 3; any sub-header not listed below
        // yields an empty string.
        SubHeader subType = (SubHeader)TcUtility.GetByte(packet, 2, 0);
        string resultString = string.Empty;
        switch (subType)
        {
            case SubHeader.UltraSyncInterfaceSettings:
                resultString = DecodeDiscoveryIntfSettingsPacket(packet);
                break;
            case SubHeader.UltraSyncPortAndUrlSite:
            case SubHeader.UltraSyncPortAndUrlUser:
            case SubHeader.UltraSyncPortAndUrlSingleSite:
            case SubHeader.UltraSyncPortAndUrlSingleUser:
                resultString = DecodeURLPacket(packet, 3, subType);
                break;
            case SubHeader.UltraSyncFilterAndTestCallSettings:
                resultString = DecodeDiscoveryFilterAndTestCallSettingsPacket(packet);
                break;
        }

        return resultString;
    }

    private string DecodeDiscoveryIntfSettingsPacket(byte[] packet)
    {
        UltraSyncInterfaceSettingsData uiSettingsData = new UltraSyncInterfaceSettingsData();
        // Layout traced from offset 3: options at 3, three unused bytes at 4 to 6, passcode length
        // at 7, passcode in a fixed 8-byte field at 8 to 15, then remote options at 16, preferred
        // slot at 17 and alternate slot at 18.
        int offset = 3;
        byte options = TcUtility.GetByte(packet, ref offset, 0);
        uiSettingsData.Options = options;
        offset += 3;//_ethernetCommTimeout (1 byte) & _radioCommTimeout (2 bytes) not in use
        byte passCodeLength = TcUtility.GetByte(packet, ref offset, 0);
        // GetName takes offset by value, so the passcode read does not advance it; the fixed += 8
        // that follows skips the whole field whatever its length. The text is passed through
        // CryptoPrivate.Encrypt before it is stored.
        uiSettingsData.Passcode = CryptoPrivate.Encrypt(TcUtility.GetName(packet, offset, passCodeLength));
        offset += 8;
        uiSettingsData.RemoteOptions = TcUtility.GetByte(packet, ref offset, 0);
        uiSettingsData.PreferredSlot = TcUtility.GetByte(packet, ref offset, 0);
        uiSettingsData.AlternateSlot = TcUtility.GetByte(packet, ref offset, 0);
        uiSettingsData.SubType = (byte)SubHeader.UltraSyncInterfaceSettings;
        _ultraSyncOptionsData.InterfaceSettingsData = uiSettingsData;
        return null;
    }

    private string DecodeInterfaceSettingsPacket(byte[] packet)
    {
        UltraSyncInterfaceSettingsData uiSettingsData = new UltraSyncInterfaceSettingsData();
        // Layout traced from offset 5: options 5, ethernet path 6, radio path 7, radio expander
        // location 8, passcode length 9, passcode field 10 to 17, remote options 18.
        int offset = 5;
        byte options = TcUtility.GetByte(packet, ref offset, 0);
        uiSettingsData.Options = options;
        _ethernetCommPath = TcUtility.GetByte(packet, ref offset, 0);
        uiSettingsData.EthernetCommPath = _ethernetCommPath;
        uiSettingsData.EthernetPathEnabled = _ethernetCommPath > 0;
        _radioCommPath = TcUtility.GetByte(packet, ref offset, 0);
        uiSettingsData.RadioCommPath = _radioCommPath;
        uiSettingsData.RadioPathEnabled = _radioCommPath > 0;
        uiSettingsData.RadioExpanderLocation = TcUtility.GetByte(packet, ref offset, 0);
        byte passCodeLength = TcUtility.GetByte(packet, ref offset, 0);
        uiSettingsData.Passcode = CryptoPrivate.Encrypt(TcUtility.GetName(packet, offset, passCodeLength));
        offset += 8;
        uiSettingsData.RemoteOptions = TcUtility.GetByte(packet, ref offset, 0);
        uiSettingsData.SubType = (byte)SubHeader.UltraSyncInterfaceSettings;
        _ultraSyncOptionsData.InterfaceSettingsData = uiSettingsData;
        return null;
    }

    private string DecodeURLPacket(byte[] packet, int offset, SubHeader subType)
    {
        UltraSyncPortAndUrlData upData = new UltraSyncPortAndUrlData();
        // The caller supplies the offset just past the sub-header; the layout is a 16-bit port,
        // one length byte, then the URL text of that length.
        upData.PortNumber = TcUtility.GetUInt16(packet, ref offset);
        byte nameSize = TcUtility.GetByte(packet, ref offset, 0);
        upData.UrlName = TcUtility.GetName(packet, offset, nameSize);
        upData.SubType = (byte)subType;
        _ultraSyncOptionsData.PortAndUrlData.Add(upData);
        // The single-user sub-type ends the port and URL replies, so the whole accumulated object
        // is serialized here.
        if (subType == SubHeader.UltraSyncPortAndUrlSingleUser)//last packet
        {
            return JsonSerializer.Serialize(_ultraSyncOptionsData);
        }
        return null;
    }

    public override async Task<ErrorCode> ExecuteCommandAsync()
    {
        if (_controllerData.Model == PanelModel.Discovery && _controllerData.VersionNumber >= 200)
        {
            return await DiscoveryExecuteCommandAsync();
        }
        else
        {
            return await ChPlusExecuteCommandAsync();
        }
    }

    /// <summary>
    /// Frames the payload as [FormattedIO, length, payload...]; for example, a 3-byte payload gives
    /// a 5-byte request with 3 in its second byte.
    /// </summary>
    protected override async Task<int> RetrieveConfigDataAsync(List<byte> payload)
    {
        List<byte> reqPacket = new List<byte>();
        reqPacket.Add((byte)Header.FormattedIO);
        reqPacket.Add((byte)payload.Count);
        reqPacket.AddRange(payload);
        byte[] responsePacket = await SendToController(reqPacket.ToArray());
        if (responsePacket == null)
        {
            // A missing reply throws, which stops the execute loop; the catch there turns this
            // into NoResponse.
            throw new Exception($"{ErrorCode.NoResponse}");
        }
        else
        {
            return await ParseResponsePacketAsync(payload, responsePacket);
        }
    }

    private async Task<ErrorCode> DiscoveryExecuteCommandAsync()
    {
        ErrorCode result = ErrorCode.NoError;
        _header = Header.UltraSyncOptsDiscoveryDownloadRequest;
        try
        {
            //Interface settings, Port and URL data, Filter and Test Call Data
            for (int i = 2; i <= 8; i++)
            {
                if (i == 7)
                {
                    continue;
                }
                List<byte> reqPayload = new List<byte>();
                reqPayload.Add((byte)_header);
                reqPayload.Add((byte)i);
                await RetrieveConfigDataAsync(reqPayload);
            }

            // Raised only when every request in the loop has completed without throwing.
            await RaiseRetrievingEventAsync(EventCode.UltraSyncOptReceived);
        }
        catch (Exception ex)
        {
            result = ErrorCode.NoResponse;
        }
        return result;
    }

    private async Task<ErrorCode> ChPlusExecuteCommandAsync()
    {
        ErrorCode result = ErrorCode.NoError;
        try
        {
            //interface settings
            List<byte> payload = new List<byte>();
            // Payload is [header, SendReceive, sub-header]; its last byte is rewritten later to
            // reuse it for the port and URL requests.
            payload.Add((byte)_header);
            payload.Add((byte)FormattedIOCHPlusFunction.SendReceive);
            payload.Add((byte)SubHeader.UltraSyncInterfaceSettings);
            await RetrieveConfigDataAsync(payload);
            // Must run after the interface settings request, because that reply sets the path
            // numbers; ?. gives false when no interface settings were decoded.
            if (_ultraSyncOptionsData.InterfaceSettingsData?.EthernetPathEnabled == true)
            {
                await UploadCommsPath(_ethernetCommPath);
            }

            if (_ultraSyncOptionsData.InterfaceSettingsData?.RadioPathEnabled == true)
            {
                // If both paths are enabled, the radio path's settings replace the ethernet path's
                // in FilterAndTestCallData, since both write the same property.
                await UploadCommsPath(_radioCommPath);
            }

            //Port and URL data
            for (byte subType = 3; subType <= 6; subType++)
            {
                // Overwrites only the sub-header byte, so the header and function bytes are kept
                // from the first request.
                payload[payload.Count - 1] = subType;
                await RetrieveConfigDataAsync(payload);
            }
            await RaiseRetrievingEventAsync(EventCode.UltraSyncOptReceived);
        }
        catch(Exception ex)
        {
            result = ErrorCode.NoResponse;
        }
        return result;
    }

    private async Task UploadCommsPath(int uploadPathNo)
    {
        if (uploadPathNo > 0)
        {
            // Uses a separate path retriever on the same connection, limited to one path by making
            // the start and end UIDs the same one built from the controller id and path number.
            RetrieveCommsPathConfig retrieveCommsPathConfig = new(this._commsConnection);
            retrieveCommsPathConfig.SetUltraSyncPath();
            string uid = UidHelper.BuildDeviceUid(DeviceType.Path, _controllerData.Id, uploadPathNo);
            await retrieveCommsPathConfig.SetParameterAsync(new RetrieveDeviceMsg { StartUid = uid, EndUid = uid });
            var pathResult = await retrieveCommsPathConfig.ExecuteCommandAsync();
            if (pathResult != ErrorCode.NoError)
            {
                // Any result other than NoError is thrown so that the calling sequence stops and
                // reports NoResponse.
                throw new Exception($"{pathResult}");
            }
            _ultraSyncOptionsData.FilterAndTestCallData = retrieveCommsPathConfig.CommonSettings;
        }
    }

    private string DecodeDiscoveryFilterAndTestCallSettingsPacket(byte[] packet)
    {
        DiscoveryUltraSyncFilterAndTestCallData uiSettingsData = new DiscoveryUltraSyncFilterAndTestCallData();
        int offset = 3;
        ushort filterAreaMask = TcUtility.GetUInt16(packet, ref offset);
        // A nonzero low byte of the mask selects a single area, and the high byte is used as an
        // area group only when the low byte is zero. For example, 0x0105 gives area 5, and 0x0300
        // gives group 3.
        if ((filterAreaMask & 0xFF) > 0)
        {
            uiSettingsData.FilterArea = (byte)(filterAreaMask & 0xFF);
        }
        else
        {
            uiSettingsData.FilterAreaGroup = (byte)((filterAreaMask >> 8) & 0xFF);
        }

        // Eight single-byte fields follow the mask, at offsets 5 to 12.
        uiSettingsData.Timezone = TcUtility.GetByte(packet, ref offset, 0);
        uiSettingsData.MultibreakAlarmTimeout = TcUtility.GetByte(packet, ref offset, 0);
        uiSettingsData.FormatAndFilterFlags = TcUtility.GetByte(packet, ref offset, 0);
        uiSettingsData.FormatAndFilterFlags2 = TcUtility.GetByte(packet, ref offset, 0);
        uiSettingsData.TestOption = TcUtility.GetByte(packet, ref offset, 0);
        uiSettingsData.TestCallHour = TcUtility.GetByte(packet, ref offset, 0);
        uiSettingsData.TestCallMinute = TcUtility.GetByte(packet, ref offset, 0);
        uiSettingsData.TestDayOfWeek = TcUtility.GetByte(packet, ref offset, 0);
        uiSettingsData.SubType = (byte)SubHeader.UltraSyncFilterAndTestCallSettings;
        _ultraSyncOptionsData.UltraSyncFilterAndTestCallData = uiSettingsData;
        // This is the last reply in the Discovery sequence, so the accumulated object is
        // serialized here.
        return JsonSerializer.Serialize(_ultraSyncOptionsData);
    }
}
