using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;
using System.Collections.Generic;
using System.Threading.Tasks;


namespace quadavan.Services
{
    /// <summary>
    /// Each fetcher takes the same raw parameter list the worker received. Filters are read from
    /// that list, not chosen by the workers.
    /// </summary>
    public interface IReportService
    {
        //UAG SUMMARY REPORT
        Task<List<UAGSummary>> GetUagRecords(IList<ActionParameter> parameters);
        //MELLALIO SUMMARY REPORT
        Task<List<MELLALIOSummary>> GetMellalioRecords(IList<ActionParameter> parameters);
        //ASSIGNED CREDENTIALS REPORT
        Task<List<CredentialForViewDto>> GetAssignedCredentialRecords(IList<ActionParameter> parameters);
        //CARDHOLDERS IN UAG REPORT
        Task<List<CardholdersInUag>> GetCardholdersInUagRecords(IList<ActionParameter> parameters);
        //CARDHOLDER ACCESS REPORT
        Task<List<CardholderAccess>> GetCardholderAccessRecords(IList<ActionParameter> parameters);
        //CARDHOLDER DEVICE ACCESS REPORT
        Task<List<CardholderDeviceAccess>> GetCardholderDeviceAccessRecords(IList<ActionParameter> parameters);
        //ALL CARDHOLDERS ACCESS REPORT
        Task<AllCardholdersAccessReport> GetAllCardholdersAccessRecords(IList<ActionParameter> parameters);
        //CARDHOLDERS IN MELLALIO REPORT
        Task<List<CardholdersInMellalio>> GetCardholderInMellalioRecords(IList<ActionParameter> parameters);
        //ASSET REPORT
        Task<List<AssetReportDto>> GetAssetRecords(IList<ActionParameter> parameters);
        //INACTIVE CARDHOLDERS REPORT
        Task<List<InactiveCardholder>> GetInactiveCardholderRecords(IList<ActionParameter> parameters);

        //REGION OCCUPANCY REPORT
        Task<List<RegionOccupancyReportDto>> GetRegionOccupancyRecords(IList<ActionParameter> parameters);


        /// <summary>
        /// Reads the limit from that same parameter list.
        /// </summary>
        int GetOutputLimit(IList<ActionParameter> parameters);

        Task RunAsync();
    }
}
