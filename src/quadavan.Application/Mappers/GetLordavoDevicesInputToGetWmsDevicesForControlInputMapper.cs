using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Abp.Mapperly;
using quadavan.Entities.Dtos;

namespace quadavan.Mappers;

public class GetLordavoDevicesInputToGetWmsDevicesForControlInputMapper : MapperBase<GetLordavoDevicesInput, GetWmsDevicesForControlInput>
{
    public override GetWmsDevicesForControlInput Map(GetLordavoDevicesInput source)
    {
        return MapInternal(source);
    }

    public override void Map(GetLordavoDevicesInput source, GetWmsDevicesForControlInput destination)
    {
        MapInternal(source, destination);
    }

    [GeneratedCode("Riok.Mapperly", "4.3.1.0")]
    private void MapInternal(GetLordavoDevicesInput source, GetWmsDevicesForControlInput destination)
    {
        if (source is null || destination is null)
        {
            return;
        }

        destination.Filter = source.Filter;
        destination.ParentIdFilter = source.ParentIdFilter;
        destination.SiteIdFilter = source.SiteIdFilter;
        destination.RegionIdFilter = source.RegionIdFilter;
        destination.OnlySelected = source.OnlySelected;
        destination.StatusFilters = source.StatusFilters;
        destination.Sorting = source.Sorting;
        destination.SkipCount = source.SkipCount;
        destination.MaxResultCount = source.MaxResultCount;
    }

    [GeneratedCode("Riok.Mapperly", "4.3.1.0")]
    [return: NotNullIfNotNull(nameof(source))]
    private GetWmsDevicesForControlInput MapInternal(GetLordavoDevicesInput source)
    {
        if (source is null)
        {
            return null;
        }

        var target = new GetWmsDevicesForControlInput()
        {
            Filter = source.Filter,
            ParentIdFilter = source.ParentIdFilter,
            SiteIdFilter = source.SiteIdFilter,
            RegionIdFilter = source.RegionIdFilter,
            OnlySelected = source.OnlySelected,
            StatusFilters = source.StatusFilters,
            Sorting = source.Sorting,
            SkipCount = source.SkipCount,
            MaxResultCount = source.MaxResultCount
        };

        return target;
    }
}
