/*
 * Contract for exporting a list of device view records into one FileDto.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using quadavan.Dto;
using quadavan.Entities.Dtos;

namespace quadavan.Entities.Exporting;

public interface IDevicesExcelExporter
{
    Task<FileDto> ExportToFile(List<GetDeviceForViewDto> Devices);
}
