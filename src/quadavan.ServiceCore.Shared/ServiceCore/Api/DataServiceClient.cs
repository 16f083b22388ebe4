using System.Text.Json;
using System.Text.Json.Nodes;
using quadavan.ServiceCore.Ipc;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.ServiceCore.Api;
/// <summary>
/// Implementation of sending a data service request to DataService.
/// </summary>
public class DataServiceClient : CommonServiceClient
{
    #region private method

    /// <summary>
    /// Every panel request goes out with Model E_Panel. The data format depends on the command: a
    /// raw serial, a decimal id, or JSON of a message object.
    /// </summary>
    static Task<string> PanelDataAsync(DataRequestCommand cmd, string data)
    {
        var msg = new IpcMsg<DataStoreMsg>(MsgIpcType.E_DataStore)
        {
            Body = new DataStoreMsg()
            {
                Model = DataModelType.E_Panel,
                RequestCommand = cmd,
                DataInfo = data
            }
        };

        // All requests in this class share the data service queue (WmsPlusDataService). The receiver tells them apart by
        // MsgIpcType, Model and RequestCommand.
        return SendRequestMessageAsync("quadavan.DataServiceQueue", JsonSerializer.Serialize(msg));
    }

    #endregion


    /// <summary>
    /// using this function to add ADDitional config request to Queue for later sendng to panel
    /// </summary>
    /// <param name="modelType"></param>
    /// <param name="data"></param>
    /// <returns></returns>
    public static Task<string> AddConfigToQueueAsync(
        DataModelType modelType,         
        string data)
    {
        // Saves under the caller's model. The data is sent as given, without being serialized
        // here.
        var msg = new IpcMsg<DataStoreMsg>(MsgIpcType.E_DataStore)
        {
            Body = new DataStoreMsg()
            {
                Model = modelType,
                RequestCommand= DataRequestCommand.E_SaveData,
                DataInfo = data
            }
        };
        return SendRequestMessageAsync("quadavan.DataServiceQueue", JsonSerializer.Serialize(msg));
    }

    /// <summary>
    /// Get panel info based on panel serial (RS485 addr or ip address, panel_id, enable, mode, firmware version)
    /// note for IP address, serial = 'ip_address'
    /// </summary>
    /// <param name="serialNo"></param>
    /// <returns></returns>
    public static Task<string> GetPanelDataAsync(string serialNo)
    {
        return PanelDataAsync(DataRequestCommand.E_GetPanelInfo, serialNo); 
    }


    /// <summary>
    /// Get panel info based on panel id (auto increment panel_id from database)
    /// panel id is auto increment id
    /// </summary>
    /// <param name="paneldId"></param>
    /// <returns></returns>
    public static Task<string> GetPanelDataAsync(int paneldId)
    {
        // The id goes as a decimal string, e.g. 42 becomes "42". The command, not the data,
        // separates this from a serial lookup.
        return PanelDataAsync(DataRequestCommand.E_GetPanelInfoById, paneldId.ToString());
    }

    /// <summary>
    /// enable or disable panel in database
    /// </summary>
    /// <param name="paneldId"></param>
    /// <param name="enableOrDisable"></param>
    /// <returns></returns>
    public static Task<string> SetPanelEnableFlageAsync(int paneldId, bool enableOrDisable)
    {
        var m = new PanelEnableDisableMsg()
        {
            PanelId = paneldId,
            EnableOrDisble = enableOrDisable
        };
        // The message is serialized into DataInfo, then the whole envelope is serialized again, so
        // DataInfo travels as an escaped JSON string inside JSON.
        return PanelDataAsync(DataRequestCommand.E_EnableDisablePanel, JsonSerializer.Serialize(m));
    }

    /// <summary>
    /// enroll a panel
    /// </summary>
    /// <param name="paneldId"></param>
    /// <param name="encrytionKey"></param>
    /// <param name="nodeType"></param>
    /// <param name="userCapacity"></param>
    /// <param name="VersionNumber"></param>
    /// <returns></returns>
    public static Task<string> UpdatePanelEnrollDataAsync(int paneldId, string encrytionKey,
                PanelModel nodeType, int userCapacity, int? VersionNumber)
    {
        // VersionNumber may be null and is passed on as null.
        var m = new PanelEnrollMsg()
        {
            PanelId = paneldId,
            EncryptionKey = encrytionKey,
            Model = nodeType,
            UserCapacity = userCapacity,
            VersionNumber = VersionNumber
        };
        return PanelDataAsync(DataRequestCommand.E_UpdatePanelEnrollData,
            JsonSerializer.Serialize(m));
    }

    /// <summary>
    /// update timezone for a panel
    /// </summary>
    /// <param name="paneldId"></param>
    /// <param name="timezoneProtocolId"></param>
    /// <param name="nodeType"></param>
    /// <returns></returns>
    public static Task<string> UpdatePanelTimezoneAsync(int paneldId, int timezoneProtocolId,
                PanelModel nodeType = PanelModel.Unknown)
    {
        // When the caller omits nodeType, PanelModel.Unknown is sent.
        var m = new PanelTimezoneMsg()
        {
            PanelId = paneldId,
            Model = nodeType,
            TimezoneProtocolId = timezoneProtocolId
        };
        return PanelDataAsync(DataRequestCommand.E_UpdatePanelTimezone,
            JsonSerializer.Serialize(m));
    }

    /// <summary>
    /// Get card programmer config (provide a list of cards in one controller)
    /// </summary>
    /// <param name="apiKey"></param>
    /// <returns></returns>
    public static Task<string> GetCardProgrammerDataAsync(string apiKey)
    {
        // Bypasses PanelDataAsync because this request uses the E_CardProgrammer model. The apiKey
        // is sent raw.
        var msg = new IpcMsg<DataStoreMsg>(MsgIpcType.E_DataStore)
        {
            Body = new DataStoreMsg()
            {
                Model = DataModelType.E_CardProgrammer,
                RequestCommand = DataRequestCommand.E_GetCardProgrammerInfo,
                DataInfo = apiKey
            }
        };

        return SendRequestMessageAsync("quadavan.DataServiceQueue", JsonSerializer.Serialize(msg));
    }

    /// <summary>
    /// Get Panel List
    /// </summary>
    /// <param name="commsTypeFilter"></param>
    /// <param name="enabledOnly"></param>
    /// <returns></returns>
    public static Task<string> GetPanelList(ControllerCommsType commsTypeFilter, bool enabledOnly = true)
    {
        // enabledOnly defaults to true, so disabled panels are left out unless false is passed.
        var filter = new GetPanelListFilter()
        {
            ControllerCommsType = commsTypeFilter,
            OnlyEnabledRecord = enabledOnly
        };

        return PanelDataAsync(DataRequestCommand.E_GetPanelList, JsonSerializer.Serialize(filter));
    }
    /// <summary>
    /// Adding a new Panel to Database
    /// </summary>
    /// <param name="panelData"></param>
    /// <returns></returns>
    public static Task<string> AddPanelDataAsync(string panelData)
    {
        return PanelDataAsync(DataRequestCommand.E_AddPanel, panelData);
    }

    /// <summary>
    /// send card format list request to CPP, if Raw Data is null then it return all data according to a specific card technology
    /// </summary>
    /// <param name="rawData"></param>
    /// <returns></returns>
    public static Task<string> GetCardFormatSupport(string? rawData)
    {
        // Uses the GetCardFormat message type rather than E_DataStore. Technology is fixed at 0
        // and rawData may be null.
        var msg = new IpcMsg<GetCardFormatMsg>(MsgIpcType.GetCardFormat)
        {
            Body = new GetCardFormatMsg()
            {
                RawCardData = rawData,
                Technology = 0
            }
        };
        return SendRequestMessageAsync("quadavan.DataServiceQueue", JsonSerializer.Serialize(msg));

    }

    public static Task<string> GetCardFormatSupport(int cardTechnology)
    {
        // Only Technology is set. RawCardData is left unassigned.
        var msg = new IpcMsg<GetCardFormatMsg>(MsgIpcType.GetCardFormat)
        {
            Body = new GetCardFormatMsg()
            {
                Technology = cardTechnology
            }
        };
        return SendRequestMessageAsync("quadavan.DataServiceQueue", JsonSerializer.Serialize(msg));
    }


    public static Task<string> GetLicenseInfo(int tenantId = -1)
    {
        // RequestCommand is not set here. tenantId goes as a string, so the default becomes "-1".
        var msg = new IpcMsg<DataStoreMsg>(MsgIpcType.E_DataStore)
        {
            Body = new DataStoreMsg()
            {
                Model = DataModelType.E_LicenseData,
                DataInfo = tenantId.ToString()
            }
        };
        return SendRequestMessageAsync("quadavan.DataServiceQueue", JsonSerializer.Serialize(msg));
    }
}
