/*
 * Request bodies for device work: firmware upload, config sending, device retrieval, device
 * actions, starting a worker, data store requests, supported commands and card format lookups.
 * Most are plain properties, and SendConfigMsg adds alias properties and a DataObject that writes
 * itself into ConfigData.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using quadavan.ServiceCore.Shared;

namespace quadavan.ServiceCore.Messages;
public class FirmwareUpgardeMsg
{
    public FirmwareCommand FirmwareCommand { get; set; }
    public string DeviceUid { get; set; }
    public string FirmwareContentBase64 { get; set; }
}

public class SendConfigMsg
{
    public ConfigCommand ConfigCommand { get; set; }
    public string DeviceUid { get; set; }
    public int Options { get; set; }
    public long UserId { get; set; }
    public int? TenantId { get; set; }
    public string ConfigData { get; set; }

    /// <summary>
    /// Another name of DeviceUid.
    /// </summary>
    [JsonIgnore]
    public string ItemUid { get => DeviceUid; set => DeviceUid = value; }

    /// <summary>
    /// Another name of ConfigData.
    /// </summary>
    [JsonIgnore]
    public string DeviceData { get => ConfigData; set => ConfigData = value; }

    /// <summary>
    /// Held only in memory, since the private field and the JsonIgnore property are not serialized,
    /// so a message read back from JSON has ConfigData but a null DataObject.
    /// </summary>
    private object _dataObject;

    /// <summary>
    /// Setting it stores the object as JSON in ConfigData, as the other senders do.
    /// </summary>
    [JsonIgnore]
    public object DataObject
    {
        get => _dataObject;
        set
        {
            _dataObject = value;
            // Serializing with the runtime type writes every property of a derived object; for
            // example an anonymous object with Id = 3 becomes {"Id":3}, and setting null clears
            // ConfigData too.
            ConfigData = value == null ? null : JsonSerializer.Serialize(value, value.GetType());
        }
    }
}

public class RetrieveDeviceMsg
{
    public string StartUid { get; set; }
    public string EndUid { get; set; }

    public bool RetrieveLicense { get; set; }
}

public class DeviceActionMsg
{
    public long TimeStamped { get; set; }
    public int ControllerId { get; set; }

    public IList<DeviceCommandAction> Actions { get; set; }
}


public class StartWorkerMsg
{
    public string DeviceUid { get; set; }
}
public class DataStoreMsg
{
    public DataModelType Model { get; set; }

    public DataRequestCommand RequestCommand { get; set; }
    public string DataInfo { get; set; }
}

public class SupportCommandsMsg
{
    public DeviceType DeviceType { get; set; }
}

public class GetCardFormatMsg
{
    public string RawCardData { get; set; }

    public int Technology { get; set; }
}
