using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Abp.Mapperly;
using quadavan.ServiceCore.Shared;

namespace quadavan.Mappers;

public class ThirtPartyStatusRangeDtoToStatusRangeDtoMapper : MapperBase<ThirtPartyStatusRangeDto, StatusRangeDto>
{
    public override StatusRangeDto Map(ThirtPartyStatusRangeDto source)
    {
        StatusRangeDto destination = MapInternal(source);
        destination.DeviceType = (DeviceType)source.DeviceType;
        return destination;
    }

    public override void Map(ThirtPartyStatusRangeDto source, StatusRangeDto destination)
    {
        MapInternal(source, destination);
        destination.DeviceType = (DeviceType)source.DeviceType;
    }

    [GeneratedCode("Riok.Mapperly", "4.3.1.0")]
    private void MapInternal(ThirtPartyStatusRangeDto source, StatusRangeDto destination)
    {
        if (source is null || destination is null)
        {
            return;
        }

        destination.ControllerId = source.ControllerId;
        destination.DeviceRanges = source.DeviceRanges;
    }

    [GeneratedCode("Riok.Mapperly", "4.3.1.0")]
    [return: NotNullIfNotNull(nameof(source))]
    private StatusRangeDto MapInternal(ThirtPartyStatusRangeDto source)
    {
        if (source is null)
        {
            return null;
        }

        var target = new StatusRangeDto()
        {
            ControllerId = source.ControllerId,
            DeviceRanges = source.DeviceRanges
        };

        return target;
    }
}
