/*
 * Declares one asynchronous contract that gathers a list of FileDto files for a given user
 * identifier.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Abp;
using quadavan.Dto;

namespace quadavan.Gdpr
{
    public interface IUserCollectedDataProvider
    {
        Task<List<FileDto>> GetFiles(UserIdentifier user);
    }
}
