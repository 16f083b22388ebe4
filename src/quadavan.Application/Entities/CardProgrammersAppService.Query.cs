using System.Collections.Generic;
using System.Linq;
using Abp.Linq.Extensions;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    public partial class CardProgrammersAppService
    {
        /// <summary>
        /// The card programmers in the given regions (a programmer without a region is listed too),
        /// matched on name, identity or uid by the input's filter.
        /// </summary>
        private IQueryable<DeviceDto> CreateQuery(List<int> regionIds, GetAllWmsCommonsInput input)
        {
            return _deviceRepository.GetAll()
                .Where(d => d.Type == DeviceType.CardProgrammer)
                .Where(d => d.RegionId == null || regionIds.Contains(d.RegionId.Value))
                .WhereIf(!string.IsNullOrWhiteSpace(input.Filter),
                    d => d.Name.Contains(input.Filter) || d.Identity.Contains(input.Filter) || d.DeviceUid.Contains(input.Filter))
                .Select(d => new DeviceDto
                {
                    Id = d.Id,
                    Name = d.Name,
                    Type = d.Type,
                    Model = d.Model,
                    Identity = d.Identity,
                    DeviceUid = d.DeviceUid,
                    Address = d.Address,
                    ParentId = d.ParentId,
                    RegionId = d.RegionId,
                    SiteId = d.SiteId,
                    Enabled = d.Enabled
                });
        }
    }
}
