/*
 * Declares the cached lookups the services use. Device and user info are keyed by device guid or
 * by controller and user number, and device types by controller id and address. Card formats are
 * matched by technology or raw card data. It also covers site and region lookups, event
 * categories, alarm incidents and per-controller service mode. Alarm incidents and service mode
 * come as Get/Set pairs on the same key, and the GetDb members take the same keys as their cached
 * counterparts.
 */
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using System.Collections.Generic;
using quadavan.ServiceCore.Messages.Notify;
using quadavan.Entities.Dtos;

namespace quadavan.Services
{
    public interface ICachedManager
    {
        CachedInfo GetDeviceInfo(string guid);
        void ClearDeviceInfo(string guid);
        void ClearDeviceInfo(DeviceType deviceType, int id);
        CachedInfo GetUserInfo(int controllerId, int userNo);
        CCatEventInfo GetCompCatInfo(string key);
        DeviceType GetDgpType(int controllerId, int address);
        DeviceType GetRasType(int controllerId, int address);
        DeviceType GetDoorLiftType(int controllerId, int address);
        IList<ServiceCore.Shared.SupportFormat> GetAllCardFormats();
        ServiceCore.Shared.SupportFormat GetCardFormatInfo(int cardTechnology);
        ServiceCore.Shared.SupportFormat GetCardFormatInfo(string rawCardData);
        /// <summary>
        /// Returns a list because raw card data may match several formats, unlike the string
        /// overload of GetCardFormatInfo, which returns one.
        /// </summary>
        IList<ServiceCore.Shared.SupportFormat> GetAllMatchedCardFormats(string rawCardData);
        string GetSiteName(int? siteId);
        int GetSystemDefaultRegionId();
        List<CCatEventInfo> GetEventCatInfo(DeviceType devType);
        List<AutomationEventDto> GetAllDefaultEvents();
        int GetAlarmIncident(string guid);
        void SetAlarmIncident(string guid, int incident);
        CachedInfo GetDbDeviceInfo(string guid);
        DeviceType GetDbDgpType(int controllerId, int address);
        DeviceType GetDbDoorLiftType(int controllerId, int address);
        bool InServiceMode(int controllerId);
        void SetServiceMode(int controllerId, bool inServiceMode);
        IList<EventCode> GetSwipeAndShowEventList();
    }
    
}
