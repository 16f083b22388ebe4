using System;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Collections.Generic;
using Abp.Authorization;
using Microsoft.EntityFrameworkCore;
using Abp.Application.Services.Dto;
using System.Threading.Tasks;
using quadavan.Entities.Dtos;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore.Shared;
using quadavan.Authorization;

namespace quadavan.Entities
{
    [AbpAuthorize(AppPermissions.Pages_Timezones, AppPermissions.Pages_Controllers)]
    public partial class WmsTimezonesAppService : quadavanHolidaysTimezonesCommonList, IWmsTimezonesAppService
    {
        /// <summary>
        /// Находит первый свободный тайм-интервал (Rec_No) на указанном контроллере,
        /// учитывая модель устройства и уже занятые тайм-интервалы. Номера 25–41 зарезервированы.
        /// </summary>
        /// <param name="controllerId">ID контроллера</param>
        /// <param name="db">Контекст базы данных</param>
        /// <returns>Первый свободный RecNo, либо 0, если все заняты</returns>
        public async Task<int> GetFirstFreeRecNo(int controllerId, quadavanDbContext db)
        {
            // Получаем устройство по controllerId
            var device = await db.Devices
                .FirstOrDefaultAsync(x => x.Id == controllerId);

            // Определяем максимальный recNo по модели
            int maxRecNo = 63;
            // An unknown controller or a model without limits keeps the default ceiling of 63.
            if (device != null)
            {
                var modelLimits = _serviceResourceManager.GetModelSupportLimitsInfo((PanelModel)device.Model);
                if (modelLimits != null)
                {
                    maxRecNo = modelLimits.Max[DeviceType.Timezone];
                }
            }

            // Занятые recNo на контроллере, плюс зарезервированные 25–41
            var usedRecNos = await db.TimezoneHolidayLinks
                .Join(db.Devices, link => link.DeviceId, dev => dev.Id, (link, dev) => new { link, dev })
                .Where(x => x.link.ControllerId == controllerId && x.dev.Type == DeviceType.Timezone)
                .Select(x => x.link.RecordNo)
                .ToListAsync();

            // Reserved numbers join the occupied list so Except skips them; Except also drops
            // duplicates. With maxRecNo 63 and slots 1–3 taken, this returns 4; with maxRecNo 30
            // and 1–24 taken, 25–30 are reserved and the result is 0.
            for (int i = 25; i <= 41; i++)
                usedRecNos.Add(i);

            // Возвращаем первый свободный recNo
            return Enumerable.Range(1, maxRecNo).Except(usedRecNos).FirstOrDefault();
        }


        /// <summary>
        /// Callers must handle null when the controller has no timezone at the given address.
        /// </summary>
        public async Task<TimezoneForEditDto> GetTimeZoneByAddressAsync(UmsDeviceLinkedInput input)
        {
            // Находим deviceId по контроллеру и адресу
            var deviceId = await _tzLinkRepository.GetAll()
                .Join(_deviceRepository.GetAll(), link => link.DeviceId, dev => dev.Id, (link, dev) => new { link, dev })
                .Where(x => x.link.ControllerId == input.ControllerId && x.dev.Type == DeviceType.Timezone && x.link.RecordNo == input.Address)
                .Select(x => x.dev.Id)
                .FirstOrDefaultAsync();

            // Если найден -> вытянуть данные тайм-зоны
            if (deviceId > 0)
            {
                // FirstOrDefaultAsync yields 0 when nothing matches, so only a real device id gets
                // here.
                return await GetTimezoneForEdit(new EntityDto(deviceId));
            }

            return null;
        }



        /// <summary>
        /// Выдает список доступных праздников, для которых возможна привязка к таймзоне. 
        /// Также выдает список уже привязанных к таймзоне праздников
        /// </summary>
        /// <param name="initListDto">Дто, содержит входные параметры, такие как Id Таймзоны и идентификатор котнроллера. Используется, чтобы получить данные по с этого контроллера</param>
        /// <returns>Возвращает два списка листов. Первый Лист = доступные праздники. Второй лист=Уже привязанные к таймзоне праздники.
        /// Не забываем, что для б.майкрока, таймзоны определяют еще и кнопки. Т.е. в случае б.микрока, активные кнопки - это выбранные таймзоны а праздники - они же кнопки 17-31</returns>
        public async Task<List<ListItem>[]> C_Timezones_GetAvailableHolidayList(InitListDto initListDto)
        {
            // The base call fills both slots: index 0 holds available holidays, index 1 holds
            // holidays already linked.
            var result = new List<ListItem>[2];
            // Filtering by controller as well keeps links of this timezone on other controllers
            // out of both lists.
            var holidayTimezoneLinkInfo = await _tzLinkRepository.GetAllListAsync(g => g.DeviceId == initListDto.RecordId &&
                                                                                       g.ControllerId == initListDto.TimezoneControllerId);
            await base.BaseGetAvailableHolidayList(holidayTimezoneLinkInfo, result, initListDto.TimezoneControllerId);
            return result;
        }


        /// <summary>
        /// Привязывает / отвязывает переданные праздники к таймзоне.  В случае с б.микроком - если таймзона устанавливается, она попадает в кнопки панели.
        /// a Если отвязывается - освобождает кнопки панели.
        /// </summary>
        /// <param name="dto"> Праздники, которые нужно привязать.
        /// Таймзона, к которой их нужно причислить
        /// Контроллер, на котором заведена таймзона (праздники должны быть тоже на этом контроллере) </param>
        public async Task C_Timezones_SaveHolidayList(SingleItemWithChildrenListDTO dto)
        {
            // Links are applied before unlinks. GetAsync throws for an unknown id, which stops the
            // remaining work in both loops.
            foreach (var holidayId in dto.RetainedChildrenIdList)
            {
                var holidayDevice = await _deviceRepository.GetAsync(holidayId);
                await _umsControllerCreateEditDelete.LinkUmsChildToParent(holidayDevice, dto.MasterId);
            }

            foreach (var holidayId in dto.UnlinkedChildrenIdList)
            {
                var holidayDevice = await _deviceRepository.GetAsync(holidayId);
                await _umsControllerCreateEditDelete.UnlinkUmsChildFromParent(holidayDevice, dto.MasterId);
            }
        }

        #region New ones

#if false // repeat of GetTimezoneForEdit and CreateOrEdit in WmsTimezonesAppService.cs (the copies built)
        public async Task<TimezoneForEditDto> GetTimezoneForEdit(EntityDto<int> entityDto)
        {
            return await base.BaseGetTimezoneForEdit(entityDto);
        }

        public async Task CreateOrEdit(TimezoneForEditDto input)
        {
            await base.BaseCreateOrEdit(input);
        }
#endif


        /// <summary>
        /// Получает список табличек для отображения в Vue части. Будем использовать его вместо метода v1
        /// </summary>
        public async Task<List<TreeListItem>[]> C_Timezones_GetAvailableTimezone(InitListDto initListDto)
        {
            return await base.BaseGetAvailableTimezone(initListDto);
        }
        #endregion New ones
    }
}
