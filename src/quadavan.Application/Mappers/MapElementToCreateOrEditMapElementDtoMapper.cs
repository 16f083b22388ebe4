using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Abp.Mapperly;
using quadavan.Entities;
using quadavan.Entities.Dtos;

namespace quadavan.Mappers;

public class MapElementToCreateOrEditMapElementDtoMapper : MapperBase<MapElement, CreateOrEditMapElementDto>
{
    public override CreateOrEditMapElementDto Map(MapElement source)
    {
        return MapInternal(source);
    }

    public override void Map(MapElement source, CreateOrEditMapElementDto destination)
    {
        MapInternal(source, destination);
    }

    [GeneratedCode("Riok.Mapperly", "4.3.1.0")]
    private void MapInternal(MapElement source, CreateOrEditMapElementDto destination)
    {
        if (source is null || destination is null)
        {
            return;
        }

        destination.MapId = source.MapId;
        destination.PosX = source.PosX;
        destination.PosY = source.PosY;
        destination.Width = source.Width;
        destination.Height = source.Height;
        destination.Rotation = source.Rotation;
        destination.DeviceUid = source.DeviceUid;
        destination.Text = source.Text;
        destination.IconType = source.IconType;
        destination.IconImage = source.IconImage;
        destination.Id = source.Id;
    }

    [GeneratedCode("Riok.Mapperly", "4.3.1.0")]
    [return: NotNullIfNotNull(nameof(source))]
    private CreateOrEditMapElementDto MapInternal(MapElement source)
    {
        if (source is null)
        {
            return null;
        }

        var target = new CreateOrEditMapElementDto()
        {
            MapId = source.MapId,
            PosX = source.PosX,
            PosY = source.PosY,
            Width = source.Width,
            Height = source.Height,
            Rotation = source.Rotation,
            DeviceUid = source.DeviceUid,
            Text = source.Text,
            IconType = source.IconType,
            IconImage = source.IconImage,
            Id = source.Id
        };

        return target;
    }
}
