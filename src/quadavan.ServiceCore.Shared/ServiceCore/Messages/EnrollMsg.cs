/*
 * Messages for panel enrollment and control: a filter for panel lists and bodies to enroll a
 * panel, enable or disable it, or set its timezone protocol.
 */
using quadavan.ServiceCore.Shared;

namespace quadavan.ServiceCore.Messages;
public class GetPanelListFilter
{
    public ControllerCommsType ControllerCommsType { get; set; }
    public bool OnlyEnabledRecord { get; set; }
}

public class PanelEnrollMsg
{
    public int PanelId { get; set; }

    public string EncryptionKey { get; set; }

    public PanelModel Model { get; set; }

    public int UserCapacity { get; set; }
    /// <summary>
    /// Nullable, so an enroll message may carry no version.
    /// </summary>
    public int? VersionNumber { get; set; }
}

public class PanelEnableDisableMsg
{
    public int PanelId { get; set; }
    public bool EnableOrDisble { get; set; }
}

public class PanelTimezoneMsg
{
    public int PanelId { get; set; }

    public PanelModel Model { get; set; }

    public int TimezoneProtocolId { get; set; }
}
