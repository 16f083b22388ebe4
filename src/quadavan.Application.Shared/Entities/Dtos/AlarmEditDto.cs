using System;
using System.Collections.Generic;
using Abp.Application.Services.Dto;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    /// <summary>
    /// EventCode is a plain int here, while AlarmTransactionDto uses the EventCode enum; copying
    /// between them needs a cast.
    /// </summary>
    public class AlarmEditDto : EntityDto
    {
        /// <summary>
        /// alarm status, index=1
        /// </summary>
        public AlarmState AlarmState { get; set; }
        /// <summary>
        /// event code,index=27
        /// </summary>
        public int EventCode { get; set; }
        /// <summary>
        /// this is copy from LogId, index=26
        /// </summary>
        public string AlarmUid { get; set; }

        /// <summary>
        /// device type, index=87
        /// </summary>
        public DeviceType DeviceType { get; set; }

        /// <summary>
        /// Transactions for this alarm; null until assigned, so check before iterating.
        /// </summary>
        public IList<AlarmTransactionDto> AlarmTransactions { get; set; }

        /// <summary>
        /// map info for display
        /// </summary>
        public IList<LinkMap> LinkMaps { get; set; }
    }

    /// <summary>
    /// CreationTime is server UTC but DeviceTime is controller local time, so the two cannot be
    /// compared without the controller's offset; DeviceTime is null when absent.
    /// </summary>
    public class AlarmTransactionDto
    {
        /// <summary>
        /// creation time by utc of server time
        /// </summary>
        public DateTime CreationTime { get; set; }
        /// <summary>
        /// device time from controller with localtime inside controller
        /// </summary>
        public DateTime? DeviceTime { get; set; }
        /// <summary>
        /// device type, index=87
        /// </summary>
        public DeviceType DeviceType { get; set; }

        public string AlarmDescription { get; set; }
        /// <summary>
        /// priority, index=3
        /// </summary>
        public short Priority { get; set; }
        /// <summary>
        /// incident, index=4
        /// </summary>
        public int Incident { get; set; }
        /// <summary>
        ///    color, index=5
        /// </summary>
        public int Color { get; set; }
        /// <summary>
        /// site no, index=81
        /// </summary>
        public int? SiteId { get; set; }
        /// <summary>
        /// region id, index=82
        /// </summary>
        public int? RegionId { get; set; }
        /// <summary>
        /// alarm index, index=86
        /// </summary>
        public int AlarmIndex { get; set; }

        /// <summary>
        /// event code, index=28
        /// </summary>
        public EventCode EventCode { get; set; }
    }
}
