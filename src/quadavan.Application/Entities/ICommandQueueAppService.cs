/*
 * Declares command queue operations keyed by an EntityDto: reading the queue as a list of entries,
 * deleting all of them, or deleting chosen entries.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using quadavan.Entities.Dtos;

namespace quadavan.Entities;

public interface ICommandQueueAppService
{
    Task<IList<QueueEntryDto>> GetCommandQueueInfo(EntityDto entityDto);

    Task DeleteAllCommandQueue(EntityDto entityDto);

    Task DeleteQueueEntries(DeleteQueueEntriesDto entries);
}
