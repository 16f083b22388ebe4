/*
 * Priority levels for raw events. The Obsolete_ members take 0 to 3, the current levels run from
 * 40 to 90, and further members take 4 to 15.
 */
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

        /// <summary>
        /// These members are declared in descending value, from 90 to 40; comparisons between
        /// members use these numbers, not declaration order.
        /// </summary>
        StatusChanged = 90,
        MultiStatusChanged = 85,
        AlarmCOS = 80,
        ChangeOfState = 70,
        PostEvent = 60,
        CardholderActivity = 50,
        AuditLog = 40,
        EnrollingMarker = 1,
        // Named by the callers (values chosen here).
        CARDHOLDER_CARD_EXTRACT = 4,
        COS = 5,
        EVENT_COS = 6,
        EVENT_DATA = 7,
        EVENT_DATA_LIST = 8,
        EVENT_EXTRACT_CARD = 9,
        Normal = 10,
        OEM_COS = 11,
        OPERATION_LOG = 12,
        OPERATION_LOG_2 = 13,
        SYSTEM_LOG = 14,
        WIEGAND_COS = 15,
        // Other spellings of the members above, named by the callers.
        Cos = COS,
        /// <summary>
        /// PostEvents equals PostEvent (60), so either name parses to the same value.
        /// </summary>
        PostEvents = PostEvent,
    }
}
