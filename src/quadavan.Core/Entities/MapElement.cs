/*
 * An item placed on a map (MapId), optionally linked to a device by its DeviceUid, drawn as an
 * icon, image or text with position, size and rotation; IMayHaveTenant lets a row belong to a
 * tenant or, with a null TenantId, to the host.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    [Table("UmsMapElement")]
    public class MapElement : CreationAuditedEntity, IMayHaveTenant
    {
        public int? TenantId { get; set; }

        public int MapId { get; set; }

        public string DeviceUid { get; set; }

        public IconType IconType { get; set; }

        public string IconImage { get; set; }

        public string Text { get; set; }

        public string Data { get; set; }

        public int PosX { get; set; }

        public int PosY { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }

        public int Rotation { get; set; }
    }
}
