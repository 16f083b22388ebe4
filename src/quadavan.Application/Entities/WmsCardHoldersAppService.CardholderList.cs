using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using quadavan.Entities.Common;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    /// <summary>
    /// What the card holder list (GetCardholderListAsync) and DeleteCardholderAsync ask for: the
    /// departments and UAGs an operator may see, the card holders' controller users, the UAGs an
    /// operator is not given, and the default UAG of a deleted card holder.
    /// </summary>
    public partial class WmsCardHoldersAppService
    {
        /// <summary>
        /// The departments and UAGs whose card holders the user may see: the UAGs of the regions the
        /// user is given and the departments of those UAGs. A user with full access gets the single
        /// entry 0, which the list reads as unrestricted, so a restricted list never has one entry.
        /// </summary>
        private async Task<List<int>> HasChildren(long userId)
        {
            var permission = await _servicePermissionManager.GetUserLoginPermissionAsync(userId);
            if (permission.FullAccess)
            {
                return new List<int> { 0 };
            }

            var regionIds = permission.RegionIds ?? new List<int>();
            var uagIds = await _uagRepository.GetAll()
                .Where(u => u.RegionId.HasValue && regionIds.Contains(u.RegionId.Value))
                .Select(u => u.Id)
                .ToListAsync();
            var departmentIds = await _departmentRepository.GetAll()
                .Where(d => d.UAGId.HasValue && uagIds.Contains(d.UAGId.Value))
                .Select(d => d.Id)
                .ToListAsync();

            var ids = departmentIds.Concat(uagIds).ToList();
            if (ids.Count == 1)
            {
                ids.Add(ids[0]);
            }

            return ids;
        }

        /// <summary>
        /// One user packet for each card holder that is a user on a controller (its first packet with
        /// a user number); a card holder's packet is added only if the list has none of it yet.
        /// </summary>
        private async Task<List<UserPacket>> GetUserPacketsForCardholderIfNotExist()
        {
            var packets = new List<UserPacket>();
            foreach (var packet in await GetUserPacketsForCardholder().Where(p => p.UserNo != null).ToListAsync())
            {
                if (!packets.Exists(p => p.Id == packet.Id))
                {
                    packets.Add(packet);
                }
            }

            return packets;
        }

        /// <summary>
        /// The UAGs the user (input.Id) is not given through its regions. The first entry is 1 when the
        /// user is given every UAG and the entities of those UAGs (query, given the user's UAG ids and
        /// the number of UAGs not given) are all the entities there are, otherwise 0; the ids of the
        /// UAGs not given follow it.
        /// </summary>
        private async Task<List<int>> GetUnassignedUAGAndCardholders<TEntity, TPrimaryKey>(ListCommonInput input,
            Func<List<int>, int, IQueryable<TEntity>> query) where TEntity : class, Abp.Domain.Entities.IEntity<TPrimaryKey>
        {
            var permission = await _servicePermissionManager.GetUserLoginPermissionAsync(input.Id);
            var regionIds = permission.RegionIds ?? new List<int>();
            var uags = await _uagRepository.GetAll().Select(u => new { u.Id, u.RegionId }).ToListAsync();
            var selectedUAGList = uags
                .Where(u => permission.FullAccess || (u.RegionId.HasValue && regionIds.Contains(u.RegionId.Value)))
                .Select(u => u.Id)
                .ToList();
            var unassigned = uags.Select(u => u.Id).Except(selectedUAGList).ToList();

            var all = unassigned.Count == 0
                && await query(selectedUAGList, unassigned.Count).CountAsync() == await Context.Set<TEntity>().CountAsync();

            return new List<int> { all ? 1 : 0 }.Concat(unassigned).ToList();
        }

        /// <summary>
        /// A card holder that is deleted goes back to the default UAG, that of the system default
        /// (read-only) department, linked when there is one, so that it holds no other UAG.
        /// </summary>
        private async Task SetDefaultUAGIfdelete(CardHolder cardholder)
        {
            var defaultDepartment = await _departmentRepository.FirstOrDefaultAsync(x => x.ReadOnly == true);
            cardholder.UAGId = defaultDepartment?.UAGId;
            cardholder.UAGLinked = defaultDepartment?.UAGId > 0;
        }
    }
}
