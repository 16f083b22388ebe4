using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services
{
    /// <summary>
    /// The members of ICachedManager that the source's CachedManager lacks and the event pipeline
    /// (EventWorker, the COS handlers, StatusManager) calls: device and panel user lookups, the controllers'
    /// service mode and the swipe-and-show codes.
    /// </summary>
    public partial class CachedManager
    {
        /// <summary>
        /// The device row with this uid (a card holder uid reads the card holder); a uid that no row has still
        /// gives an entry, with only its uid, so callers can read it without a check.
        /// </summary>
        public CachedInfo GetDbDeviceInfo(string guid)
        {
            using (var db = quadavanServiceDbContext.CreateDbContext())
            {
                if (UidHelper.GetDeviceType(guid) == DeviceType.CardHolder)
                {
                    var cardholderId = UidHelper.GetDeviceNumber(guid);
                    var cardholder = db.CardHolders.FirstOrDefault(x => x.Id == cardholderId);
                    if (cardholder != null)
                    {
                        return new CachedInfo
                        {
                            Uid = guid,
                            Name = $"{cardholder.FirstName} {cardholder.LastName}".Trim(),
                            RecordId = cardholder.Id,
                            TenantId = cardholder.TenantId,
                            RegionId = cardholder.RegionId,
                        };
                    }
                }
                else
                {
                    var device = db.Devices.FirstOrDefault(x => x.DeviceUid == guid && !x.IsDeleted);
                    if (device != null)
                    {
                        return new CachedInfo
                        {
                            Uid = guid,
                            Name = device.Name,
                            RecordId = device.Id,
                            TenantId = device.TenantId,
                            RegionId = device.RegionId,
                            SiteId = device.SiteId,
                            Model = (short?)device.Model,
                            Camera1 = device.Camera1,
                            Camera2 = device.Camera2,
                        };
                    }
                }
            }
            return new CachedInfo { Uid = guid };
        }

        public void ClearDeviceInfo(string guid)
        {
            _cachedMapper.TryRemove(guid, out _);
            ClearCachedDeviceType(guid);
        }

        /// <summary>
        /// The holder of panel user userNo on the controller: the card holder's name and id, else the name of the
        /// credential that holds the number, else "User n".
        /// </summary>
        public CachedInfo GetUserInfo(int controllerId, int userNo)
        {
            var controller = GetDeviceInfo(UidHelper.BuildDeviceUid(DeviceType.Controller, 0, controllerId));
            using (var db = quadavanServiceDbContext.CreateDbContext())
            {
                var user = (from userNumber in db.UserNumbers
                            join cred in db.Credentials on userNumber.CredentialId equals cred.Id
                            where userNumber.ControllerId == controller.RecordId && userNumber.UserNo == userNo
                            select new { cred.Name, cred.CardHolderId, cred.TenantId, cred.CardHolder.FirstName, cred.CardHolder.LastName }).FirstOrDefault();
                if (user != null)
                {
                    return new CachedInfo
                    {
                        Uid = UidHelper.BuildDeviceUid(DeviceType.CardHolder, 0, user.CardHolderId ?? 0),
                        Name = user.CardHolderId > 0 ? $"{user.FirstName} {user.LastName}".Trim() : user.Name,
                        RecordId = user.CardHolderId,
                        TenantId = user.TenantId,
                    };
                }
            }
            return new CachedInfo { Name = $"User {userNo}" };
        }

        private readonly ConcurrentDictionary<int, bool> _cachedServiceMode = new ConcurrentDictionary<int, bool>();
        private IList<EventCode> _swipeAndShowEvents;

        /// <summary>
        /// Until StatusManager sets it, the controller's stored status tells whether it is in service mode.
        /// </summary>
        public bool InServiceMode(int controllerId)
        {
            return _cachedServiceMode.GetOrAdd(controllerId, id =>
            {
                var controllerUid = UidHelper.BuildDeviceUid(DeviceType.Controller, 0, id);
                using (var db = quadavanServiceDbContext.CreateDbContext())
                {
                    return db.DeviceStatuses.Any(s => s.StatusUid == controllerUid && s.EventCode == (int)EventCode.InServiceMode);
                }
            });
        }

        public void SetServiceMode(int controllerId, bool inServiceMode)
        {
            _cachedServiceMode[controllerId] = inServiceMode;
        }

        /// <summary>
        /// The card events a reader reports for a presented card: the access granted and access denied codes.
        /// </summary>
        public IList<EventCode> GetSwipeAndShowEventList()
        {
            return _swipeAndShowEvents ??= Enum.GetValues<EventCode>()
                .Where(code => code.ToString().Contains("AccessGranted") || code.ToString().Contains("AccessDenied"))
                .Distinct()
                .ToList();
        }
    }
}
