using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using quadavan.ServiceCore.Shared;
using quadavan.Services;

namespace quadavan.Entities
{
    public partial class WmsCardHoldersAppService
    {
        /// <summary>
        /// The access groups (MELLALIO maps) of the UAG uagId, as user packets of the member cardHolderId (one per
        /// access group: its controller and panel access groups), in JSON. Static, so a query's projection may call it.
        /// </summary>
        private static string GetMellalioJsonString(int cardHolderId, int uagId)
        {
            using var db = quadavanServiceDbContext.CreateDbContext();
            var packets = (from map in db.MELLALIOMaps
                           join grp in db.ControllerAccessGroups on map.MELLALIOId equals grp.Id
                           where map.MapType == MELLALIOMapType.UAG && map.PrimaryId == uagId
                           select new UserPacket
                           {
                               Id = cardHolderId,
                               UAGId = uagId,
                               ControllerId = grp.ControllerId,
                               PanelAccessGroups = grp.MELLALIOUniqueKey
                           }).ToList();
            return JsonSerializer.Serialize(packets);
        }
    }
}
