using System.Collections.Generic;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;

namespace quadavan
{
    /// <summary>
    /// The commands, events, report templates, card formats, limits and settings that the system resources
    /// describe for each device type (implemented by ServiceResourceManager).
    /// </summary>
    public interface IServiceResourceManager
    {
        IList<SupportCommandInfo> GetAllSupportCommands();

        IList<SupportCommandInfo> GetCommandList(DeviceType deviceType);

        ISet<DeviceType> GetDeviceTypeList(ControlCommand command);

        ModelSupportLimitsDto? GetModelSupportLimitsInfo(PanelModel panelModel);

        IList<ReportTemplateInfo> GetAllReportTemplates();

        IList<SupportFormat> GetSupportCardFormats();

        SystemInfoDto GetQuadavanSystemInfo();

        IList<StatusFiltersInfo> GetStatusFilters(DeviceType deviceType);

        IList<SupportTimeZoneInfo> GetSupportTimeZoneInfos();

        ServiceSettings GetServiceSettings();
    }
}
