using System.Collections.Generic;
using System.Linq;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore.Uow;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    public static class SelectionUnitOfWorkExtensions
    {
        /// <summary>
        /// The ids a user's list selection holds besides the select-all marker (in select-all mode: the items
        /// taken out of it), when the user's list was initialised for the given list (device type); none otherwise.
        /// </summary>
        public static List<int> GetAllSelectedListIds(this IActiveUnitOfWork unitOfWork, DeviceType list, long userId)
        {
            var db = unitOfWork.GetDbContext<quadavanDbContext>();
            var primaryId = (int)userId;
            var listType = db.CustomMaps
                .Where(x => x.MapType == MappingType.DeviceInitialisationList && x.PrimaryId == primaryId)
                .Select(x => (int?)x.ItemId)
                .FirstOrDefault();
            if (listType != null && listType != (int)list)
            {
                return new List<int>();
            }

            return db.CustomMaps
                .Where(x => x.MapType == MappingType.ListSelection && x.PrimaryId == primaryId && x.ItemId != 0)
                .Select(x => x.ItemId)
                .ToList();
        }
    }
}
