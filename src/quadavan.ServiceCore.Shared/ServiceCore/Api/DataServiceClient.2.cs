/*
 * Builds typed request envelopes for the data service and sends each one as JSON to
 * quadavan.DataServiceQueue with routing key quadavan.default. The reply text comes back unparsed
 * through SendRequestMessageAsync, which is inherited from CommonServiceClient. Panel operations
 * go through PanelDataAsync, which fixes the model to E_Panel and varies only the command and the
 * DataInfo text. Structured panel arguments are serialized to JSON first and carried as that text.
 * Config saves, card-programmer lookups, license queries and card-format queries build their own
 * envelopes, and the card-format queries use E_GetCardFormat instead of E_DataRequest.
 */
using System.Text.Json;
using quadavan.ServiceCore.Ipc;
using quadavan.ServiceCore.Messages;

namespace quadavan.ServiceCore.Api
{
    /// <summary>
    /// Static helpers that wrap data-service requests in an E_DataRequest or E_GetCardFormat
    /// envelope and send them to quadavan.DataServiceQueue, returning the reply string as received.
    /// </summary>
    public class DataServiceClient : CommonServiceClient
    {
        /// <summary>
        /// Shared path for the panel methods below: the model is fixed to E_Panel, the caller picks
        /// the command, and data goes into DataInfo exactly as given, so a structured argument must
        /// already be JSON text when it arrives here.
        /// </summary>
        static Task<string> PanelDataAsync(DataRequestCommand cmd, string data)
        {
            var msg = new IpcMsg<DataStoreMsg>((ushort)MessageId.E_DataRequest)
            {
                Body = new DataStoreMsg()
                {
                    Model = DataModelType.E_Panel,
                    RequestCommand = cmd,
                    DataInfo = data
                }
            };

            // The whole envelope, body included, is serialized here in one pass, so a DataInfo
            // that already holds JSON ends up as an escaped string nested inside the outer JSON
            // object.
            return SendRequestMessageAsync("quadavan.DataServiceQueue", JsonSerializer.Serialize(msg), "quadavan.default");
        }

        /// <summary>
        /// Saves configuration for any model: only the model is chosen by the caller, the command
        /// is always E_SaveData, and data travels unchanged in DataInfo.
        /// </summary>
        public static Task<string> AddConfigToQueueAsync(DataModelType modelType, string data)
        {
            var msg = new IpcMsg<DataStoreMsg>((ushort)MessageId.E_DataRequest)
            {
                Body = new DataStoreMsg()
                {
                    Model = modelType,
                    RequestCommand = DataRequestCommand.E_SaveData,
                    DataInfo = data
                }
            };

            return SendRequestMessageAsync("quadavan.DataServiceQueue", JsonSerializer.Serialize(msg), "quadavan.default");
        }

        /// <summary>
        /// Looks a panel up by its serial number text under E_GetPanelInfo.
        /// </summary>
        public static Task<string> GetPanelDataAsync(string serialNo)
        {
            return PanelDataAsync(DataRequestCommand.E_GetPanelInfo, serialNo);
        }

        /// <summary>
        /// The id is sent as decimal text under E_GetPanelInfoById, e.g. 42 becomes "42".
        /// </summary>
        public static Task<string> GetPanelDataAsync(int paneldId)
        {
            return PanelDataAsync(DataRequestCommand.E_GetPanelInfoById, paneldId.ToString());
        }

        /// <summary>
        /// The id and the flag are packed into one PanelEnableDisableMsg and serialized to JSON, so
        /// the data service receives both inside DataInfo rather than as separate envelope fields.
        /// </summary>
        public static Task<string> SetPanelEnableFlageAsync(int paneldId, bool enableOrDisable)
        {
            // payload
            var msgPayload = new PanelEnableDisableMsg()
            {
                PanelId = paneldId,
                EnableOrDisble = enableOrDisable
            };

            return PanelDataAsync(DataRequestCommand.E_EnableDisablePanel, System.Text.Json.JsonSerializer.Serialize(msgPayload));
        }

        /// <summary>
        /// All enrollment values, including a null VersionNumber, are serialized together into a
        /// single PanelEnrollMsg JSON string that is carried as DataInfo.
        /// </summary>
        public static Task<string> UpdatePanelEnrollDataAsync(int paneldId, string encrytionKey, Shared.PanelModel nodeType, int userCapacity, int? VersionNumber)
        {
            // payload
            var msgPayload = new PanelEnrollMsg()
            {
                PanelId = paneldId,
                EncryptionKey = encrytionKey,
                Model = nodeType,
                UserCapacity = userCapacity,
                VersionNumber = VersionNumber
            };

            return PanelDataAsync(DataRequestCommand.E_UpdatePanelEnrollData, System.Text.Json.JsonSerializer.Serialize(msgPayload));
        }

        public static Task<string> UpdatePanelTimezoneAsync(int paneldId, int timezoneProtocolId)
        {
            // payload
            var msgPayload = new PanelTimezoneMsg()
            {
                PanelId = paneldId,
                TimezoneProtocolId = timezoneProtocolId
            };

            return PanelDataAsync(DataRequestCommand.E_UpdatePanelTimezone, System.Text.Json.JsonSerializer.Serialize(msgPayload));
        }

        /// <summary>
        /// Looks up card-programmer data keyed by the api key, which is sent as DataInfo under the
        /// E_CardProgrammer model.
        /// </summary>
        public static Task<string> GetCardProgrammerDataAsync(string apiKey)
        {
            var msg = new IpcMsg<DataStoreMsg>((ushort)MessageId.E_DataRequest)
            {
                Body = new DataStoreMsg()
                {
                    Model = DataModelType.E_CardProgrammer,
                    RequestCommand = DataRequestCommand.E_GetCardProgrammerInfo,
                    DataInfo = apiKey
                }
            };

            return SendRequestMessageAsync("quadavan.DataServiceQueue", JsonSerializer.Serialize(msg), "quadavan.default");
        }

        /// <summary>
        /// enabledOnly defaults to true, so a caller that also wants disabled panels must pass
        /// false; the filter object is sent as JSON under E_GetPanelList.
        /// </summary>
        public static Task<string> GetPanelList(Shared.ControllerCommsType commsTypeFilter, bool enabledOnly = true)
        {
            var filter = new GetPanelListFilter()
            {
                ControllerCommsType = commsTypeFilter,
                OnlyEnabledRecord = enabledOnly
            };
            return PanelDataAsync(DataRequestCommand.E_GetPanelList, JsonSerializer.Serialize(filter));
        }

        /// <summary>
        /// panelData is forwarded verbatim, so the caller must supply it already in the form the
        /// data service reads.
        /// </summary>
        public static Task<string> AddPanelDataAsync(string panelData)
        {
            return PanelDataAsync(DataRequestCommand.E_AddPanel, panelData);
        }

        /// <summary>
        /// The two overloads differ only in which body field they fill: this one sets RawCardData
        /// and sets Technology to 0 explicitly, while the int overload sets only Technology.
        /// </summary>
        public static Task<string> GetCardFormatSupport(string rawData)
        {
            var msg = new IpcMsg<GetCardFormatMsg>((ushort)MessageId.E_GetCardFormat)
            {
                Body = new GetCardFormatMsg()
                {
                    RawCardData = rawData,
                    Technology = 0
                }
            };

            return SendRequestMessageAsync("quadavan.DataServiceQueue", JsonSerializer.Serialize(msg), "quadavan.default");
        }

        public static Task<string> GetCardFormatSupport(int cardTechnology)
        {
            var msg = new IpcMsg<GetCardFormatMsg>((ushort)MessageId.E_GetCardFormat)
            {
                Body = new GetCardFormatMsg()
                {
                    Technology = cardTechnology
                }
            };

            return SendRequestMessageAsync("quadavan.DataServiceQueue", JsonSerializer.Serialize(msg), "quadavan.default");
        }

        /// <summary>
        /// The tenant id travels as text in DataInfo; with the default of -1 it is the string "-1".
        /// </summary>
        public static Task<string> GetLicenseInfo(int tenantId = -1)
        {
            var msg = new IpcMsg<DataStoreMsg>((ushort)MessageId.E_DataRequest)
            {
                Body = new DataStoreMsg()
                {
                    Model = DataModelType.E_LicenseData,
                    DataInfo = tenantId.ToString()
                }
            };

            return SendRequestMessageAsync("quadavan.DataServiceQueue", JsonSerializer.Serialize(msg), "quadavan.default");
        }
    }
}
