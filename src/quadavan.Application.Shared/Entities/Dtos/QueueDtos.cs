/*
 * Defines a queued command for a controller, with its device info, UID and request type, and a
 * request to delete queue entries of one controller by entry id.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Abp.Application.Services.Dto;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class QueueEntryDto
    {
        /// <summary>
        /// The entry's own id, which DeleteQueueEntriesDto lists to delete it.
        /// </summary>
        public int Id { get; set; }

        public int ControllerId { get; set; }
        public string QueueCommand { get; set; }
        public string DeviceInfo { get; set; }
        public string DeviceUid { get; set; }
        public QueueRequestType RequestType { get; set; }
    }

    public class DeleteQueueEntriesDto
    {
        public int ControllerId { get; set; }

        /// <summary>
        /// The entry ids to delete, taken together with ControllerId above.
        /// </summary>
        public IList<int> QueueEntries { get; set; }
    }
}
