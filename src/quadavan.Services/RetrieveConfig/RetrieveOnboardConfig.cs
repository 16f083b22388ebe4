/*
 * Collects onboard reader and LED data for a panel in two request rounds and stores it as one JSON
 * record. ExecuteCommandAsync first requests the bus configuration for all buses, decodes each
 * reply and records the OSDP buses in _osdpToRequest. It then asks each of those buses for its LED
 * features and decodes the LED byte pairs. Both results accumulate in _panelOnboardData, which
 * DecodePacket serializes no matter which packet it is given.
 */
using quadavan.ServiceCore.Shared;
using System.Text.Json;
using static quadavan.ServiceCore.Shared.TecomProtocol;

namespace quadavan.Services.RetrieveConfig;

[Config(DeviceType.Network)]
internal partial class RetrieveOnboardConfig : RetrieveCommonSingleConfig
{
    private readonly PanelOnboardData _panelOnboardData;
    /// <summary>
    /// RetrieveIOModuleReadersAsync fills this list and RetrieveIOModuleLedFeaturesAsync reads it,
    /// so the reader request must run first.
    /// </summary>
    private readonly List<int> _osdpToRequest;

    public RetrieveOnboardConfig(ICommsConnection commsConnection) : base(commsConnection)
    {
        _header = Header.DEVICE_CONFIG_READ_ALL_2;
        _panelOnboardData = new PanelOnboardData();
        _osdpToRequest = new List<int>();
    }

    protected override string DecodePacket(byte[] d)
    {
        return JsonSerializer.Serialize(_panelOnboardData, (JsonSerializerOptions?)null);
    }

    public override async Task<ErrorCode> ExecuteCommandAsync()
    {
        _panelOnboardData.ReaderOptions = await RetrieveIOModuleReadersAsync();
        _panelOnboardData.OsdpLedFeatures = await RetrieveIOModuleLedFeaturesAsync();

        // DecodePacket ignores its argument, so this empty array carries no data of its own.
        await StoreRecord(Array.Empty<byte>(), 0);
        return ErrorCode.NoError;
    }

    protected async Task<IList<BusConfigData>> RetrieveIOModuleReadersAsync()
    {
        List<BusConfigData> readerOptionsList = new List<BusConfigData>();

        // cmdd7   Unit Reader Data Request
        List<byte> commandByte = new List<byte>
        {
            0x25,                                                                       // Unit Shell Command Code
            4,                                                                          // Length
            (byte)Header.COMMAND_EXTENSION_3,                                           // Unit Request Extension = 0xA3
            (byte)SubHeader.REQUEST_UNIT_BUS_CONFIGUATION,                              // Bus Config = 0x13
            (byte)RequestOption.ALL_DATA,                                               // Request Option = 0x04
            0x05
        };

        // The length byte 4 counts the four bytes after it. AddUnitShellHeader is applied only
        // once the list is complete.
        AddUnitShellHeader(commandByte);

        List<byte[]> busDataList = await RequestDataAsync(commandByte);

        foreach (byte[] buffer in busDataList)
        {
            BusConfigData readerOptions = RetrieveBusConfig.DecodeBusConfigData(buffer);
            readerOptionsList.Add(readerOptions);

            // Protocol 1 = OSDP
            if ((readerOptions.ProtocolId & 0x07) == 1)
            {
                // Only the low three bits of ProtocolId select the protocol, so 0x09 also counts
                // as OSDP (0x09 & 0x07 = 1). Each such bus is queued for the LED request.
                _osdpToRequest.Add((int)readerOptions.BusId);
            }
        }

        return readerOptionsList;
    }

    /// <summary>
    /// Builds an LED feature request for one OSDP bus. The four request bytes are preceded by the
    /// shell code 0x25 and their count (4), and the result is then passed through
    /// AddUnitShellHeader. The only caller here leaves readerAddress at 0.
    /// </summary>
    private List<byte> BuildLedFeaturesRequest(int busId, int readerAddress = 0)
    {
        List<byte> request = [
            0xA2,                                      // 0   Header One 
                0x0A,                                      // 1   Header Two 
                (byte)busId,                               // 2   Osdp Bus ID
                 (byte)readerAddress                          // 3   Reader Address
        ];

        List<byte> d = new List<byte>();
        d.Add(0x25);
        d.Add((byte)(request.Count));
        d.AddRange(request);

        AddUnitShellHeader(d);

        return d;
    }

    protected async Task<IList<OsdpLedOptionsData>> RetrieveIOModuleLedFeaturesAsync()
    {
        var ledFeaturesList = new List<OsdpLedOptionsData>();

        // Sends one request per entry, so a bus listed twice is requested twice.
        foreach (int busId in _osdpToRequest)
        {
            var commandBytes = BuildLedFeaturesRequest(busId);
            List<byte[]> byteList = await RequestDataAsync(commandBytes);

            foreach (byte[] item in byteList)
            {
                var ledFeatures = new OsdpLedOptionsData();

                // byte 3 bus
                int index = 3;
                // Reply layout: the bus ID is at byte 3 and byte 4 is skipped. Byte 5 gives how
                // many bytes of LED pairs follow.
                ledFeatures.BusId = TcUtility.GetByte(item, ref index);

                // skip the next byte
                index++;

                // two bytes per LED
                int ledBlock = TcUtility.GetByte(item, ref index) / 2;
                // The byte count is halved by integer division, so 6 gives three LEDs and an odd 7
                // also gives three, leaving its last byte unread.
                ledFeatures.LedFeatureList = new List<OsdpLedFeatureData>();
                for (int m = 0; m < ledBlock; m++)
                {
                    // D7 D6       D5 D4 D3      D2 D1 D0
                    // LED_Model   LED_Colour    LED_No
                    int ledByte = TcUtility.GetByte(item, ref index);
                    int ledFunction = TcUtility.GetByte(item, ref index);

                    // For example, 0x5A (0101 1010) gives LED number 2 from bits 0-2, colour 3
                    // from bits 3-5 and model 1 from bits 6-7.
                    var ledFeature = new OsdpLedFeatureData
                    {
                        LedNumber = (byte)(ledByte & 0x07),
                        LedColour = (byte)((ledByte >> 3) & 0x07),
                        LedModel = (byte)((ledByte >> 6) & 0x07),
                        LedFeatureFunction = (byte)ledFunction,
                    };

                    ledFeatures.LedFeatureList.Add(ledFeature);
                }

                ledFeaturesList.Add(ledFeatures);
            }
        }

        return ledFeaturesList;
    }
}
