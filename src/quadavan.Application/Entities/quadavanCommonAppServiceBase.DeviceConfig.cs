using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using quadavan.ServiceCore.Shared;
using Abp.Linq.Extensions;
using quadavan.Entities.Dtos;

namespace quadavan.Entities
{
    public abstract partial class quadavanCommonAppServiceBase
    {
        /// <summary>
        /// The configuration rows of one device; with a subtype only that subtype's row, without one
        /// every row the device has (a door group keeps its doors over several rows).
        /// </summary>
        protected IQueryable<UmsDeviceConfigCommon> CreateGetDeviceConfigQuery(int id, int? subType = null)
        {
            return from o in _deviceRepository.GetAll().Where(e => e.Id == id)
                   join cfg in _deviceConfigRepository.GetAll().WhereIf(subType.HasValue, c => c.SubType == subType) on o.Id equals cfg.DeviceId
                   select new UmsDeviceConfigCommon
                   {
                       Id = o.Id,
                       Name = o.Name,
                       ControllerId = o.ParentId,
                       Address = o.Address,
                       DeviceType = o.Type,
                       ConfigData = cfg.ConfigData
                   };
        }

        /// <summary>
        /// Every device of one type (on all controllers) with its configuration row.
        /// </summary>
        protected Task<List<UmsDeviceConfigCommon>> GetDeviceConfigByDeviceType(DeviceType deviceType)
        {
            return (from o in _deviceRepository.GetAll().Where(e => e.Type == deviceType)
                    join cfg in _deviceConfigRepository.GetAll() on o.Id equals cfg.DeviceId
                    select new UmsDeviceConfigCommon
                    {
                        Id = o.Id,
                        Name = o.Name,
                        ControllerId = o.ParentId,
                        Address = o.Address,
                        DeviceType = o.Type,
                        ConfigData = cfg.ConfigData
                    }).ToListAsync();
        }
    }
}
