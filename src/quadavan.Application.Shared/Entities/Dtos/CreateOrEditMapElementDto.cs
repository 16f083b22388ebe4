/*
 * Describes one element placed on a map: its position, size and rotation as ints, a device link,
 * texts, an icon, links to other maps and two optional cameras.
 */
using Abp.Application.Services.Dto;
using System;
using System.Collections.Generic;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    /// <summary>
    /// Pairs a target map key with its description for an element's links.
    /// </summary>
    public class LinkMap
    {
        public int MapId { get; set; }
        public string MapDescription { get; set; }
    }

    public class CreateOrEditMapElementDto : EntityDto<Nullable<int>>
    {
        public int MapId { get; set; }
        public int PosX { get; set; }
        public int PosY { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int Rotation { get; set; }
        public string DeviceUid { get; set; }
        public string Text { get; set; }
        public string Data { get; set; }
        public IconType IconType { get; set; }
        public string IconImage { get; set; }
        public IList<LinkMap> LinkMaps { get; set; }
        public bool AddNModifyOrRemove { get; set; }
        public byte[] TempData { get; set; }
        /// <summary>
        /// Each optional camera key sits beside its name.
        /// </summary>
        public int? Camera1 { get; set; }
        public string Camera1Name { get; set; }
        public int? Camera2 { get; set; }
        public string Camera2Name { get; set; }
    }
}
