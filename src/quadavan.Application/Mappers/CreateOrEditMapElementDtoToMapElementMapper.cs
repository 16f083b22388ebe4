using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Abp.Domain.Entities;
using Abp.Mapperly;
using quadavan.Entities;
using quadavan.Entities.Dtos;

namespace quadavan.Mappers;

public class CreateOrEditMapElementDtoToMapElementMapper : MapperBase<CreateOrEditMapElementDto, MapElement>
{
    public override MapElement Map(CreateOrEditMapElementDto source)
    {
        return MapInternal(source);
    }

    public override void Map(CreateOrEditMapElementDto source, MapElement destination)
    {
        MapInternal(source, destination);
    }

    [GeneratedCode("Riok.Mapperly", "4.3.1.0")]
    private void MapInternal(CreateOrEditMapElementDto source, MapElement destination)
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
        if (source.Id.HasValue)
        {
            destination.Id = source.Id.Value;
        }
    }

    [GeneratedCode("Riok.Mapperly", "4.3.1.0")]
    [return: NotNullIfNotNull(nameof(source))]
    private MapElement MapInternal(CreateOrEditMapElementDto source)
    {
        if (source is null)
        {
            return null;
        }

        var target = new MapElement()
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
            IconImage = source.IconImage
        };
        if (source.Id.HasValue)
        {
            target.Id = source.Id.Value;
        }

        return target;
    }
}
