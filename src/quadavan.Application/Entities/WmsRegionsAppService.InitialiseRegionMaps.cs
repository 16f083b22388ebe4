/*
 * Seeds and preselects a list of devices assigned to a region, choosing the devices by the
 * controller kind in the request. Each supported branch first has the list service initialise the
 * assigned list and saves the current unit of work. It then queries region maps joined to devices
 * for the requested region and map type. The matching device ids go back to the list service as
 * checked items.
 */
using Abp.Application.Services;
using Abp.Authorization;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using quadavan.Core.Shared;
using quadavan.Entities.Common;
using quadavan.Entities.Dtos;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    public partial class WmsRegionsAppService : quadavanOperationListAppServiceBase<DeviceDto>, IWmsRegionsAppService, ITransientDependency
    {
        /// <summary>
        /// Accepts exactly three device types: WmsController, WmsController_Junction and
        /// WmsController_Perimeter.
        /// </summary>
        public async Task InitialiseListRegionMaps(InitListDto initListDto) 
        {
            if (initListDto.DeviceType == DeviceType.WmsController)
            {
                await _listAppService.InitialiseAssignedList(initListDto);

                // Flushes whatever InitialiseAssignedList wrote before the query and
                // UpdateSelection run in this unit of work.
                await _unitOfWorkManager.Current.SaveChangesAsync();

                // Inner join on PrimaryId, so a map whose device row is missing yields no item.
                // The filter keeps device types below 95 other than 9.
                var list = await (from map in _regionMapRepository.GetAll()
                                  join dev in _deviceRepository.GetAll()
                                  on map.PrimaryId equals dev.Id
                                  where (int)map.MapType == (int)RegionMapType.WmsController && (int)dev.Type < 95 && (int)dev.Type != 9 && map.RegionId == initListDto.RecordId
                                  select new ListItem { Id = map.PrimaryId, Checked = true }).ToListAsync();

                // An empty result still sends an empty selection.
                ListSelectionDto listSelectionDto = new ListSelectionDto { ListItems = list };

                await _listAppService.UpdateSelection(listSelectionDto);
            }
            else if(initListDto.DeviceType == DeviceType.WmsController_Junction || initListDto.DeviceType == DeviceType.WmsController_Perimeter)
            {
                await _listAppService.InitialiseAssignedList(initListDto);

                await _unitOfWorkManager.Current.SaveChangesAsync();

                // Junction and perimeter maps count only these ingress and egress device types;
                // any other type is dropped from the selection.
                var matchedIngressEgressDeviceTypes = new List<DeviceType>
                {
                   DeviceType.Elevator, DeviceType.Escalators, DeviceType.SlidingGate,
		           DeviceType.Turnstiles_BT, DeviceType.Turnstiles_HPM, DeviceType.Turnstiles_TTM,
		           DeviceType.DryContact, DeviceType.ElevatorRTU_DryContact, DeviceType.WmsController_RtuEmulator
                };

                // A Junction request uses Junction maps; the only other type reaching here,
                // Perimeter, uses Perimeter maps.
                var regionMapType = initListDto.DeviceType == DeviceType.WmsController_Junction ? RegionMapType.WmsController_Junction : RegionMapType.WmsController_Perimeter;

                var list = await (from map in _regionMapRepository.GetAll()
                                  join dev in _deviceRepository.GetAll()
                                  on map.PrimaryId equals dev.Id
                                  where (int)map.MapType == (int)regionMapType && matchedIngressEgressDeviceTypes.Contains(dev.Type) && map.RegionId == initListDto.RecordId
                                  select new ListItem { Id = map.PrimaryId, Checked = true }).ToListAsync();

                ListSelectionDto listSelectionDto = new ListSelectionDto { ListItems = list };

                await _listAppService.UpdateSelection(listSelectionDto);
            }
            else
            {
                // Any other device type fails after nothing has been initialised or saved.
                throw new NotImplementedException();
            }
        }
    }
}
