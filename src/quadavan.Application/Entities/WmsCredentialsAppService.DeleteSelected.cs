using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    /// <summary>Kinds of the per-user report filter row (MappingType.ReportFilter; ItemId the kind, Number the id filtered by).</summary>
    public static class CustomFilterType
    {
        public const int ParentCredentialGrp = 1;
        public const int AssignedCardInCredentialGrp = 2;
    }

    /// <summary>CustomMap kinds the credential batch delete reads: the in-progress rows ListAppService.StartExecute writes.</summary>
    public enum CustomMapTypeDto
    {
        SelectedItem = (int)MappingType.DeviceInitialisationEntries
    }

    public partial class WmsCredentialsAppService
    {
        /// <summary>
        /// Deletes the credentials of the user's list selection (in select-all mode every credential not taken out
        /// of it), at most 5000 per run: they become the user's in-progress rows here, and the batch delete
        /// (ProcessBatchDeleteCredentialsBackgound) runs once this unit of work has completed.
        /// </summary>
        public async Task DeleteSelectedItems()
        {
            _userId = (int)GetCurrentUser().Id;
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                await Task.Factory.StartNew(ProcessBatchDeleteCredentialsBackgound, CancellationToken.None);
            };

            var selection = await _listAppService.GetSelectedList();
            var ids = selection.Contains(0)
                ? await _credentialRepository.GetAll().Where(c => !selection.Contains(c.Id)).Select(c => c.Id).Take(5000).ToListAsync()
                : selection.Take(5000).ToList();
            await _listAppService.StartExecute(ids);
        }
    }
}
