using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Abp.Mapperly;
using quadavan.Entities.Dtos;

namespace quadavan.Mappers;

public class GetCredentialControllersInputToGetWmsDevicesInputMapper : MapperBase<GetCredentialControllersInput, GetWmsDevicesInput>
{
    public override GetWmsDevicesInput Map(GetCredentialControllersInput source)
    {
        GetWmsDevicesInput destination = MapInternal(source);
        destination.MaxResultCount = source.MaxResultCount;
        destination.SkipCount = source.SkipCount;
        return destination;
    }

    public override void Map(GetCredentialControllersInput source, GetWmsDevicesInput destination)
    {
        MapInternal(source, destination);
        destination.MaxResultCount = source.MaxResultCount;
        destination.SkipCount = source.SkipCount;
    }

    [GeneratedCode("Riok.Mapperly", "4.3.1.0")]
    private void MapInternal(GetCredentialControllersInput source, GetWmsDevicesInput destination)
    {
        if (source is null || destination is null)
        {
            return;
        }

        destination.Filter = source.Filter;
        destination.ParentIdFilter = source.CredentialId;
        destination.SiteIdFilter = source.SiteId;
        destination.RegionIdFilter = source.RegionId;
        destination.Sorting = source.Sorting;
    }

    [GeneratedCode("Riok.Mapperly", "4.3.1.0")]
    [return: NotNullIfNotNull(nameof(source))]
    private GetWmsDevicesInput MapInternal(GetCredentialControllersInput source)
    {
        if (source is null)
        {
            return null;
        }

        var target = new GetWmsDevicesInput()
        {
            Filter = source.Filter,
            ParentIdFilter = source.CredentialId,
            SiteIdFilter = source.SiteId,
            RegionIdFilter = source.RegionId,
            Sorting = source.Sorting
        };

        return target;
    }
}
