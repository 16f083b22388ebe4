/*
 * Retrieves UltraSync option settings from a controller by sending a series of option requests,
 * one per sub-header, and decoding each reply into one shared UltraSyncOptionsData that is
 * returned as JSON. ExecuteCommandAsync and DecodePacket both choose the protocol with the same
 * test: a CHPlus model at version 200 or later uses the discovery layout, and anything else uses
 * the older layout. Each request goes through RetrieveConfigDataAsync, whose reply is handed to
 * ParseResponsePacketAsync, and DecodePacket is the override that turns each reply into data.
 * Decoders fill the shared aggregate in the order the requests are sent. On the older protocol the
 * interface settings reply must come first, because its comm path numbers decide which comms path
 * configs are fetched before the port and URL requests.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Courier;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.RetrieveConfig
{
    [Config(DeviceType.UltraSyncOptions)]
    internal class RetrieveUltraSyncOptionsConfig : RetrieveCommonSingleConfig, IRetrieveCommand
    {
        #region Private Members
        /// <summary>
        /// Comm path numbers from the older interface settings reply, where zero means the path is
        /// off; they are kept so ChPlusExecuteCommandAsync can fetch those paths after decoding.
        /// </summary>
        private byte _ethernetCommPath;
        private byte _radioCommPath;
        /// <summary>
        /// Aggregate that the decoders fill piece by piece across all replies of one run; its JSON
        /// is what the final decoders return.
        /// </summary>
        private UltraSyncOptionsData _ultraSyncOptionsData = new UltraSyncOptionsData();
        #endregion

        #region Constructors
        public RetrieveUltraSyncOptionsConfig(ICommsConnection commsConnection)
            : base(commsConnection)
        {
            // Header for the older protocol; DiscoveryExecuteCommandAsync replaces it, and the
            // change stays on this instance.
            _header = TecomProtocol.Header.RetrieveSetDeviceConfiguration;
            // Created here so DecodeURLPacket can append to it without a null check.
            _ultraSyncOptionsData.PortAndUrlData = new List<UltraSyncPortAndUrlData>();
        }
        #endregion

        #region Protected Methods
        /// <summary>
        /// This must use the same model and version test as ExecuteCommandAsync; if the two
        /// disagree, replies are read with the wrong sub-header and data offsets.
        /// </summary>
        protected override string DecodePacket(byte[] packet)
        {
            //CHPlus-v200 and later
            if (_controllerData.Model == PanelModel.CHPlus &&
                _controllerData.VersionNumber >= 200)
            {
                return DiscoveryDecodePacket(packet);
            }

            //Use Old Protocol otherwise
            return ChPlusDecodePacket(packet);
        }

        private string ChPlusDecodePacket(byte[] packet)
        {
            // In the older layout the sub-header sits at byte 4 and data starts at byte 5; a
            // sub-header not listed below yields an empty string.
            TecomProtocol.SubHeader subHeader = (TecomProtocol.SubHeader)TcUtility.GetByte(packet, 4);
            string value = string.Empty;

            switch (subHeader)
            {
                case TecomProtocol.SubHeader.RetrieveInterfaceSettings:
                    value = DecodeInterfaceSettingsPacket(packet);
                    break;

                case TecomProtocol.SubHeader.Port1:
                case TecomProtocol.SubHeader.Port2:
                case TecomProtocol.SubHeader.UpDownload:
                case TecomProtocol.SubHeader.Option1:
                    value = DecodeURLPacket(packet, 5, subHeader);
                    break;
            }

            return value;
        }

        private string DiscoveryDecodePacket(byte[] packet)
        {
            // Discovery replies carry the sub-header at byte 2 and data from byte 3, two bytes
            // earlier than in the older layout.
            var subHeader = (TecomProtocol.SubHeader)TcUtility.GetByte(packet, 2);
            var value = string.Empty;

            switch (subHeader)
            {
                case TecomProtocol.SubHeader.RetrieveInterfaceSettings:
                    value = DecodeDiscoveryIntfSettingsPacket(packet);
                    break;

                case TecomProtocol.SubHeader.DiscoveryPort1:
                case TecomProtocol.SubHeader.DiscoveryPort2:
                case TecomProtocol.SubHeader.DiscoveryUpDown:
                case TecomProtocol.SubHeader.DiscoveryOption:
                    value = DecodeURLPacket(packet, 3, subHeader);
                    break;

                case TecomProtocol.SubHeader.DiscoveryFilterAndTestCall:
                    value = DecodeDiscoveryFilterAndTestCallSettingsPacket(packet);

                    break;

            }

            return value;
        }

        private string DecodeDiscoveryIntfSettingsPacket(byte[] packet)
        {
            UltraSyncInterfaceSettingsData intfSettings = new UltraSyncInterfaceSettingsData();

            int nOffset = 3;

            byte bOption = TcUtility.GetByte(packet, ref nOffset);
            intfSettings.Options = bOption;

            // Three bytes after the option byte are skipped; this layout reads no comm paths, so
            // EthernetPathEnabled and RadioPathEnabled keep their defaults.
            nOffset += 3;

            //Passcode length
            byte byteChars = TcUtility.GetByte(packet, ref nOffset);
            // The length byte gives the passcode's character count, and the passcode is stored
            // through CryptoPrivate.Encrypt rather than as read.
            intfSettings.Passcode = CryptoPrivate.Encrypt(TcUtility.GetName(packet, nOffset, byteChars));
            // The passcode field is a fixed 8 bytes whatever its length byte says, so the offset
            // jumps 8 from the start of the name.
            nOffset += 8;

            intfSettings.RemoteOptions = TcUtility.GetByte(packet, ref nOffset);
            intfSettings.PreferredSlot = TcUtility.GetByte(packet, ref nOffset);
            intfSettings.AlternateSlot = TcUtility.GetByte(packet, ref nOffset);

            //SubItem only for internal use
            intfSettings.SubType = (byte)TecomProtocol.SubHeader.RetrieveInterfaceSettings;

            _ultraSyncOptionsData.InterfaceSettingsData = intfSettings;

            // Returns null, unlike the decoders for the last sub-headers, which return the
            // serialized aggregate.
            return null;
        }

        private string DecodeInterfaceSettingsPacket(byte[] packet)
        {
            UltraSyncInterfaceSettingsData intfSettings = new UltraSyncInterfaceSettingsData();

            int nOffset = 5;

            byte bOption = TcUtility.GetByte(packet, ref nOffset);
            intfSettings.Options = bOption;

            _ethernetCommPath = TcUtility.GetByte(packet, ref nOffset);
            intfSettings.EthernetCommPath = _ethernetCommPath;
            // Any non-zero path number counts as enabled; for example, 3 enables the path and is
            // later used to build the comms path UID, while 0 disables it.
            intfSettings.EthernetPathEnabled = _ethernetCommPath > 0 ? true : false;

            _radioCommPath = TcUtility.GetByte(packet, ref nOffset);
            intfSettings.RadioCommPath = _radioCommPath;
            intfSettings.RadioPathEnabled = _radioCommPath > 0 ? true : false;

            intfSettings.RadioExpanderLocation = TcUtility.GetByte(packet, ref nOffset);

            //Passcode length
            byte byteChars = TcUtility.GetByte(packet, ref nOffset);
            intfSettings.Passcode = CryptoPrivate.Encrypt(TcUtility.GetName(packet, nOffset, byteChars));
            // Same fixed 8-byte passcode field as in the discovery layout.
            nOffset += 8;

            intfSettings.RemoteOptions = TcUtility.GetByte(packet, ref nOffset);

            //SubItem only for internal use
            intfSettings.SubType = (byte)TecomProtocol.SubHeader.RetrieveInterfaceSettings;

            _ultraSyncOptionsData.InterfaceSettingsData = intfSettings;

            return null;
        }

        /// <summary>
        /// The offset argument is the first data byte, 5 or 3 depending on the layout; a 16-bit
        /// port is read, then a length-prefixed URL name, and entries are appended in the order
        /// they arrive.
        /// </summary>
        private string DecodeURLPacket(byte[] packet, int offset, TecomProtocol.SubHeader subType)
        {
            UltraSyncPortAndUrlData portAndUrl = new UltraSyncPortAndUrlData();

            portAndUrl.PortNumber = TcUtility.GetUInt16(packet, ref offset);

            byte byteChars = TcUtility.GetByte(packet, ref offset);
            portAndUrl.UrlName = TcUtility.GetName(packet, offset, byteChars);

            //SubItem only for internal use
            portAndUrl.SubType = (byte)subType;

            _ultraSyncOptionsData.PortAndUrlData.Add(portAndUrl);

            // Option1 ends the older URL loop; on either option sub-header the aggregate built so
            // far is serialized and returned.
            if (subType == TecomProtocol.SubHeader.Option1 ||
                subType == TecomProtocol.SubHeader.DiscoveryOption)
            {
                return JsonSerializer.Serialize(_ultraSyncOptionsData);
            }

            return null;
        }
        #endregion

        #region Public Methods
        public override async Task<ErrorCode> ExecuteCommandAsync()
        {
            ErrorCode eCommandResult = ErrorCode.NoError;

            //CHPlus-v200 and later
            if (_controllerData.Model == PanelModel.CHPlus &&
                _controllerData.VersionNumber >= 200)
            {
                eCommandResult = await DiscoveryExecuteCommandAsync();
            }
            else
            {
                //Use Old Protocol otherwise
                eCommandResult = await ChPlusExecuteCommandAsync();
            }

            return eCommandResult;
        }

        /// <summary>
        /// The request is the RetrieveOptions command, the payload length, then the payload; for
        /// example, the payload [header, 0x05, 0x02] is sent as [RetrieveOptions, 3, header, 0x05,
        /// 0x02].
        /// </summary>
        protected async override Task<int> RetrieveConfigDataAsync(List<byte> payload)
        {
            List<byte> bRequestPacket = new List<byte>();

            bRequestPacket.Add((byte)TecomProtocol.Command.RetrieveOptions);
            bRequestPacket.Add((byte)payload.Count);
            bRequestPacket.AddRange(payload);

            byte[] response = await SendToController(bRequestPacket.ToArray());

            // A missing reply throws here, and the callers' catch turns it into CommErrorDecode,
            // so a missing reply and a bad decode report the same code.
            if (response == null)
            {
                throw new Exception($"{ErrorCode.CommErrorNoResponse}");
            }

            //Parse the response packet
            return await ParseResponsePacketAsync(payload, response);
        }

        private async Task<ErrorCode> DiscoveryExecuteCommandAsync()
        {
            ErrorCode eResult = ErrorCode.NoError;
            //Set to 0x38
            _header = TecomProtocol.Header.RetrieveDiscoveryConfiguration;

            try
            {
                // Walks the sub-headers by numeric value from RetrieveInterfaceSettings to
                // DiscoveryFilterAndTestCall inclusive, sending one request each with the payload
                // [header, sub-header].
                for (int i = (int)TecomProtocol.SubHeader.RetrieveInterfaceSettings; i <= (int)TecomProtocol.SubHeader.DiscoveryFilterAndTestCall; ++i)
                {
                    //Sub header 7 is skipped
                    if (i == 7)
                    {
                        continue;
                    }

                    await RetrieveConfigDataAsync(new List<byte> { (byte)_header, (byte)i });
                }

                // The completion event is raised only when every request succeeded; any exception
                // skips it.
                await RaiseRetrievingEventAsync(EventCode.RetrieveSettingsComplete, null);
            }
            catch (Exception)
            {
                eResult = ErrorCode.CommErrorDecode;
            }

            return eResult;
        }

        private async Task<ErrorCode> ChPlusExecuteCommandAsync()
        {
            ErrorCode eResult = ErrorCode.NoError;

            try
            {
                //First Packet no subHeader
                List<byte> packet = new List<byte>();
                packet.Add((byte)_header);
                packet.Add(0x05);
                // The last byte is the sub-header slot, which the loop below reuses; this first
                // request carries 0x02 there.
                packet.Add(0x02);
                await RetrieveConfigDataAsync(packet);

                // Comms paths are fetched only after the interface settings reply has set the path
                // numbers; the null check skips this when that reply never decoded as interface
                // settings.
                if (_ultraSyncOptionsData.InterfaceSettingsData?.EthernetPathEnabled == true)
                {
                    await UploadCommsPath(_ethernetCommPath);
                }

                if (_ultraSyncOptionsData.InterfaceSettingsData?.RadioPathEnabled == true)
                {
                    // If both paths are enabled, the radio path's settings overwrite the Ethernet
                    // ones in FilterAndTestCallData.
                    await UploadCommsPath(_radioCommPath);
                }

                for (byte i = (byte)TecomProtocol.SubHeader.Port1; i <= (byte)TecomProtocol.SubHeader.Option1; ++i)
                {
                    // The sub-header slot is overwritten in place, so each request is [header,
                    // 0x05, i] for i from Port1 to Option1.
                    packet[packet.Count - 1] = i;
                    await RetrieveConfigDataAsync(packet);
                }

                await RaiseRetrievingEventAsync(EventCode.RetrieveSettingsComplete, null);
            }
            catch (Exception)
            {
                eResult = ErrorCode.CommErrorDecode;
            }

            return eResult;
        }

        /// <summary>
        /// Runs a RetrieveCommsPathConfig over the same connection for a single device UID built
        /// from the controller id and the path number, so the start and end UID are equal; a path
        /// number of 0 does nothing.
        /// </summary>
        private async Task UploadCommsPath(int uploadPathNo)
        {
            if (uploadPathNo > 0)
            {
                RetrieveCommsPathConfig cmdHandler = new RetrieveCommsPathConfig(_commsConnection);
                cmdHandler.SetUltraSyncPath();
                string deviceUid = UidHelper.BuildDeviceUid(DeviceType.CommunicationPath, _controllerData.Id, uploadPathNo);
                await cmdHandler.SetParameterAsync(new RetrieveDeviceMsg
                {
                    StartUid = deviceUid,
                    EndUid = deviceUid,
                });

                ErrorCode eCommsResult = await cmdHandler.ExecuteCommandAsync();
                // A failure throws with the error code's name and aborts the remaining requests;
                // the caller then reports CommErrorDecode.
                if (eCommsResult != ErrorCode.NoError)
                {
                    throw new Exception($"{eCommsResult}");
                }

                _ultraSyncOptionsData.FilterAndTestCallData = cmdHandler.CommonSettings;
            }
        }

        /// <summary>
        /// Decode the filter and test call packet
        /// </summary>
        /// <param name="packet"></param>
        /// <returns></returns>
        private string DecodeDiscoveryFilterAndTestCallSettingsPacket(byte[] packet)
        {
            var filterAndTestCallData = new DiscoveryUltraSyncFilterAndTestCallData();

            int nOffset = 3;

            //Next 2 bytes Area or Area Group.
            //Area Filter : low byte is not zero, otherwise high byte is the Area Group
            var area = TcUtility.GetUInt16(packet, ref nOffset);
            // For example, 0x0005 sets FilterArea to 5, and 0x0300 sets FilterAreaGroup to 3;
            // 0x0203 sets only FilterArea to 3, and 0 sets FilterAreaGroup to 0.
            if ((area & 0xFF) > 0)
            {
                filterAndTestCallData.FilterArea = (byte)(area & 0xFF);
            }
            else
            {
                filterAndTestCallData.FilterAreaGroup = (byte)((area >> 8) & 0xFF);
            }

            filterAndTestCallData.Timezone = TcUtility.GetByte(packet, ref nOffset);

            filterAndTestCallData.MultibreakAlarmTimeout = TcUtility.GetByte(packet, ref nOffset);

            filterAndTestCallData.FormatAndFilterFlags = TcUtility.GetByte(packet, ref nOffset);

            filterAndTestCallData.FormatAndFilterFlags2 = TcUtility.GetByte(packet, ref nOffset);

            filterAndTestCallData.TestOption = TcUtility.GetByte(packet, ref nOffset);

            filterAndTestCallData.TestCallHour = TcUtility.GetByte(packet, ref nOffset);

            filterAndTestCallData.TestCallMinute = TcUtility.GetByte(packet, ref nOffset);

            filterAndTestCallData.TestDayOfWeek = TcUtility.GetByte(packet, ref nOffset);

            //SubItem only for internal use
            filterAndTestCallData.SubType = (byte)TecomProtocol.SubHeader.DiscoveryFilterAndTestCall;

            _ultraSyncOptionsData.UltraSyncFilterAndTestCallData = filterAndTestCallData;

            // Returns the whole aggregate, including interface and URL data decoded from earlier
            // replies in the same run.
            return JsonSerializer.Serialize(_ultraSyncOptionsData);
        }
        #endregion
    }
}
