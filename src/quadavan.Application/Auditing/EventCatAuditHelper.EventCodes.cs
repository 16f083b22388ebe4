using System;
using System.Collections.Generic;
using System.Linq;
using quadavan.ServiceCore.Shared;

namespace quadavan.Auditing
{
    public partial class EventCatAuditHelper
    {
        /// <summary>
        /// The event codes an event category can be kept for: every defined code but Undefined.
        /// </summary>
        public List<EventCode> GetAllEventCodes()
        {
            return Enum.GetValues<EventCode>().Where(e => e != EventCode.Undefined).Distinct().ToList();
        }
    }
}
