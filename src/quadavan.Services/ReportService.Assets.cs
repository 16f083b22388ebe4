/*
 * Builds the rows of the asset report. It reads optional date and text filters from the request
 * parameters and narrows the non-deleted devices that have an asset type with each filter that is
 * present. It then projects at most the output limit of them to AssetReportDto in one database
 * query. The service dates are formatted as text on the loaded rows, and an empty result becomes a
 * single row carrying the localized "NoResultFound" text as its name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services
{
    /// <summary>
    /// The asset report's query (IReportService.GetAssetRecords), which no piece of ReportService has:
    /// the devices that carry asset data, filtered by the asset filters AssetReportWorker prints.
    /// </summary>
    public partial class ReportService
    {
        public async Task<List<AssetReportDto>> GetAssetRecords(IList<ActionParameter> parameters)
        {
            // When this date is given, only devices serviced on or after it are kept, so a device
            // never serviced drops out.
            DateTime? lastService = ControlHelper.ParseParameterDateTime(parameters, ActionParameterType.DateOfLastService, true);
            // Everything due up to this date (AssetReportWorker sets it to now in household mode).
            DateTime? nextServiceDue = ControlHelper.ParseParameterDateTime(parameters, ActionParameterType.NextServiceDue, true);
            // The asset type must match exactly, while the four text filters below are substring
            // matches. An empty or missing value leaves that filter off.
            string assetType = ControlHelper.ParseParameter(parameters, ActionParameterType.AssetType);
            string manufacturer = ControlHelper.ParseParameter(parameters, ActionParameterType.Manufacturer);
            string model = ControlHelper.ParseParameter(parameters, ActionParameterType.Model);
            string description = ControlHelper.ParseParameter(parameters, ActionParameterType.Description);
            string installedBy = ControlHelper.ParseParameter(parameters, ActionParameterType.InstalledBy);

            // The context lives only for this call, so the query is materialized with ToListAsync
            // before the method returns.
            using var db = quadavanServiceDbContext.CreateDbContext();
            var query = db.Devices.Where(d => !d.IsDeleted && d.AssetType != null);
            if (lastService.HasValue)
                query = query.Where(d => d.LastServiced != null && d.LastServiced >= lastService.Value);
            if (nextServiceDue.HasValue)
                query = query.Where(d => d.NextServiceDue != null && d.NextServiceDue <= nextServiceDue.Value);
            if (!string.IsNullOrEmpty(assetType))
                query = query.Where(d => d.AssetType == assetType);
            if (!string.IsNullOrEmpty(manufacturer))
                query = query.Where(d => d.Manufacturer.Contains(manufacturer));
            if (!string.IsNullOrEmpty(model))
                query = query.Where(d => d.ModelPartNumber.Contains(model));
            if (!string.IsNullOrEmpty(description))
                query = query.Where(d => d.Description.Contains(description));
            if (!string.IsNullOrEmpty(installedBy))
                query = query.Where(d => d.InstalledBy.Contains(installedBy));

            // Sorting before Take makes the output limit keep the devices due soonest, with the
            // name breaking ties, instead of an arbitrary subset.
            var records = await query
                .OrderBy(d => d.NextServiceDue)
                .ThenBy(d => d.Name)
                .Take(GetOutputLimit(parameters))
                .Select(d => new AssetReportDto
                {
                    Id = d.Id,
                    ParentId = d.ParentId,
                    Type = d.Type,
                    Model = d.Model,
                    Identity = d.Identity,
                    DeviceUid = d.DeviceUid,
                    Address = d.Address,
                    Name = d.Name,
                    RegionId = d.RegionId,
                    SiteId = d.SiteId,
                    Enabled = d.Enabled,
                    AssetType = d.AssetType,
                    LastServiced = d.LastServiced,
                    NextServiceDue = d.NextServiceDue,
                    Manufacturer = d.Manufacturer,
                    ModelPartNumber = d.ModelPartNumber,
                    Description = d.Description,
                    InstalledBy = d.InstalledBy
                })
                .ToListAsync();

            foreach (var record in records)
            {
                // The dates are formatted in memory after the query, not in the projection, and a
                // null date becomes an empty string. In .NET the "/" in the pattern stands for the
                // current culture's date separator.
                record.LastServicedDate = record.LastServiced?.ToString("dd/MM/yyyy") ?? string.Empty;
                record.NextServiceDueDate = record.NextServiceDue?.ToString("dd/MM/yyyy") ?? string.Empty;
            }

            // A report with no matching devices still gets one row, whose only value is the name.
            if (records.Count == 0)
            {
                records.Add(new AssetReportDto { Name = _localizationSource.GetString("NoResultFound") });
            }

            return records;
        }
    }
}
