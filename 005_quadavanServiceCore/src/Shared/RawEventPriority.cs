using Microsoft.Extensions.Logging;
using System.Text.Json.Serialization;

namespace quadavan.ServiceCore.Shared
{
    public enum RawEventPriority
    {

        Obsolete_StatusChanged = 0,
        Obsolete_AlarmCOS = 1,
        Obsolete_ChangeOfState = 2,
        Obsolete_AuditLog = 3,

        StatusChanged = 90,
        MultiStatusChanged = 85,
        AlarmCOS = 80,
        ChangeOfState = 70,
        PostEvent = 60,
        CardholderActivity = 50,
        AuditLog = 40,
        /// <summary>
        /// EnrollingMarker and Obsolete_AlarmCOS are both 1, so they compare equal and name lookup
        /// on 1 may return either name.
        /// </summary>
        EnrollingMarker = 1,
    }
}
