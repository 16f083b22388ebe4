/*
 * Works out which controllers a cardholder is routed to, sends delete and user-config requests
 * when the cardholder's UAG changes, keeps cardholder region memberships and the derived RegionId
 * in step, and imports cardholders from a base64 CSV. ImportCardholderDataFromCvs decodes the CSV
 * and stores it in instance fields with the tenant, user, log text and header-derived custom-field
 * map. It then starts ProcessImportCardholderDataBackground, which reads those fields. That method
 * creates one cardholder per row, resolves department, UAG and region, writes custom fields,
 * parses card data and appends one result line per row to _importedCardholderLog. It then
 * classifies each cardholder with card data by controller count and asks the comms service to send
 * them.
 */
using System.Globalization;
using System.Text;
using Microsoft.EntityFrameworkCore;
using quadavan.Entities.Dtos;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Shared;
using quadavan.Services;

namespace quadavan.Entities;

public partial class WmsCardHoldersAppService :
    quadavanMELLALIOAppServiceBase<DeviceDto>,
    IWmsCardHoldersAppService
{
    //------------------------------------------------------------------
    // UAG-change helpers (called from UpdateCardHolderAsync).
    //------------------------------------------------------------------

    /// <summary>
    /// Returns the union of every controller currently associated with the
    /// cardholder's CardholderAccessGroup and CardholderTmp through their
    /// CurrentUagId — replicates the packet-routing logic for deletes.
    /// </summary>
    private async Task<List<int>> GetControllerIdsForCardholderCurrentUagAsync(
        quadavanDbContext db,
        CardHolder cardholder)
    {
        // Stays empty when UAGId is null or not positive, so only MELLALIO and Tmp rows contribute.
        var ids = new List<int>();

        // Direct from UAG → if the cardholder has a known UAG, fetch its
        // ControllerAccessGroups or the full ControllerPanel list.
        if (cardholder.UAGId.HasValue && cardholder.UAGId.Value > 0)
        {
            {
                // Replaces the empty list with the controller of every MELLALIO map of type UAG
                // whose PrimaryId is the cardholder's UAGId.
                ids = await db.MELLALIOMaps
                    .Where(x => x.MapType == MELLALIOMapType.UAG && x.PrimaryId == cardholder.UAGId)
                    .Select(x => x.MELLALIO.ControllerId)
                    .ToListAsync();
            }
        }

        // WMSQP CardholderAccessGroup rows (per-credential access-rights precedence).
        var mellalioControllerIds = await db.MELLALIOMaps
            .Where(c => c.MapType == MELLALIOMapType.Cardholder && c.PrimaryId == cardholder.Id && c.MELLALIOId > 0)
            .Join(db.ControllerAccessGroups,
                  c => c.MELLALIOId,
                  mellalio => mellalio.Id,
                  (c, mellalio) => mellalio.ControllerId)
            .ToListAsync();
        // Duplicates across the three sources are allowed at this point and are removed by the
        // final Distinct.
        ids.AddRange(mellalioControllerIds);

        // CardholderTmp — temporary access rights.
        var tmpControllerIds = await db.MELLALIOMaps
            .Where(t => t.MapType == MELLALIOMapType.Cardholder && t.PrimaryId == cardholder.Id && t.MELLALIOId > 0)
            .Join(db.ControllerAccessGroups,
                  t => t.MELLALIOId,
                  mellalio => mellalio.Id,
                  (t, mellalio) => mellalio.ControllerId)
            .ToListAsync();
        ids.AddRange(tmpControllerIds);

        // Drops non-positive ids and repeats, so [3, 3, 0, 7] becomes [3, 7].
        return ids.Where(id => id > 0).Distinct().ToList();
    }

    /// <summary>
    /// For every controller in the new UAG (incl. CardholderAccessGroup /
    /// CardholderTmp controllers) that the cardholder isn't already on,
    /// add a row to ControllerCheck and send an Add packet.
    /// </summary>
    private async Task SendAddPacketsForNewControllersAsync(
        quadavanDbContext db,
        int cardholderId,
        int newUagId,
        List<int> oldControllerIds)
    {
        // Controllers on which any credential of this cardholder already holds a UserNumber. These
        // are excluded below, so only controllers without a user number count as new.
        var existingControllerIds = await db.UserNumbers
            .Where(c => db.Credentials.Any(cred => cred.Id == c.CredentialId && cred.CardHolderId == cardholderId))
            .Select(c => c.ControllerId)
            .ToHashSetAsync();

        // Controllers reached through the new UAG's MELLALIO maps. The cardholder-level groups are
        // appended to these before filtering.
        var newControllerIds = await db.MELLALIOMaps
            .Where(x => x.MapType == MELLALIOMapType.UAG && x.PrimaryId == newUagId)
            .Select(x => x.MELLALIO.ControllerId)
            .ToListAsync();

        // Include controllers granted via CardholderAccessGroup / CardholderTmp
        // for this cardholder — these reach the controller, so a Membership Removed
        // must be followed by an Add packet to restore access from those rows.
        var mellalioIds = await db.MELLALIOMaps
            .Where(c => c.MapType == MELLALIOMapType.Cardholder && c.PrimaryId == cardholderId && c.MELLALIOId > 0)
            .Join(db.ControllerAccessGroups,
                  c => c.MELLALIOId,
                  mellalio => mellalio.Id,
                  (c, mellalio) => mellalio.ControllerId)
            .ToListAsync();
        newControllerIds.AddRange(mellalioIds);

        var tmpIds = await db.MELLALIOMaps
            .Where(t => t.MapType == MELLALIOMapType.Cardholder && t.PrimaryId == cardholderId && t.MELLALIOId > 0)
            .Join(db.ControllerAccessGroups,
                t => t.MELLALIOId,
                mellalio => mellalio.Id,
                (t, mellalio) => mellalio.ControllerId)
            .ToListAsync();
        newControllerIds.AddRange(tmpIds);

        // Keeps positive ids the cardholder has no user number on yet, without repeats. For
        // example, [4, 5, 5, 0] with existing {5} gives [4].
        newControllerIds = newControllerIds
            .Where(id => id > 0 && !existingControllerIds.Contains(id))
            .Distinct()
            .ToList();

        // The card holder is sent once: the comms service gives it a user number on each new controller.
        if (newControllerIds.Count > 0)
        {
            // When every target controller already has a user number for this cardholder, no
            // request is sent.
            await CardHolderServiceClient.SendUserConfigRequestAsync(cardholderId);
        }
    }

    /// <summary>
    /// Unified helper for the UAG-change path.
    ///
    /// Per-controller decision:
    ///   - Controller in OLD routing AND missing from NEW routing → Delete (all
    ///     userNumbers, including priority row) + Membership Removed priority row.
    ///   - Controller in (NEW routing \ existing ControllerChecks) → Add packet
    ///     with the cardholder, no credential sync.
    ///   - Controller in NEW ∩ existing → silent.
    /// </summary>
    private async Task SyncUserNumbersForUagChangeAsync(
        quadavanDbContext db,
        int cardholderId,
        int newUagId)
    {
        // Taken before any delete request goes out, so it reflects the controllers the cardholder
        // was on before the UAG change.
        var oldControllerIds = await db.UserNumbers
            .Where(c => db.Credentials.Any(cred => cred.Id == c.CredentialId && cred.CardHolderId == cardholderId))
            .Select(c => c.ControllerId)
            .ToHashSetAsync();

        // A set, so a controller reached through several MELLALIO maps appears once.
        var newControllerIds = new HashSet<int>();
        await db.MELLALIOMaps
            .Where(x => x.MapType == MELLALIOMapType.UAG && x.PrimaryId == newUagId)
            .Select(x => x.MELLALIO.ControllerId)
            .ForEachAsync(id => newControllerIds.Add(id));

        // MELLALIO / CardholderTmp providers reach the controller, so their controllers
        // count toward "newly routed" too — membership removed packet must NOT fire
        // for controllers they still cover.
        var credentialGroupsInNewUag = new HashSet<int>();
        // The card holder's own MELLALIO groups are read here. The HashSet drops controllers that
        // appear twice.
        await foreach (var id in db.MELLALIOMaps
            .Where(c => c.MapType == MELLALIOMapType.Cardholder && c.PrimaryId == cardholderId && c.MELLALIOId > 0)
            .Select(c => c.MELLALIO.ControllerId)
            .AsAsyncEnumerable())
        {
            credentialGroupsInNewUag.Add(id);
            // Adding the cardholder's own group controllers to the new set keeps them out of the
            // removed list, so access they still grant is not deleted.
            newControllerIds.Add(id);
        }

        // Removed: per-controller delete + membership-removed priority row.
        var removedControllerIds = oldControllerIds
            .Where(cid => !newControllerIds.Contains(cid))
            .ToList();

        // These are controllers in the old set that are reached neither by the new UAG nor by any
        // MELLALIO/Tmp group. Their ControllerChecks rows are not removed in this method.
        foreach (var controllerId in removedControllerIds)
        {
            // Loads this cardholder's user-number rows on the removed controller. For example, old
            // {1, 2, 3} with new {2} and group controller {3} gives removed [1], and each of the
            // cardholder's user numbers on controller 1 is deleted there.
            var userNumbers = await db.UserNumbers
                .Where(u => db.Credentials.Any(cred => cred.Id == u.CredentialId && cred.CardHolderId == cardholderId) && u.ControllerId == controllerId)
                .ToListAsync();

            var deleteUserNumbers = userNumbers
                .Select(u => u.UserNo)
                .ToList();

            if (deleteUserNumbers.Count > 0)
            {
                // One delete request per user number, awaited in turn. No database row is changed
                // in this method.
                foreach (var userNo in deleteUserNumbers)
                    await CardHolderServiceClient.DeleteUserRequestAsync(controllerId, userNo);
            }
        }

        // Runs after the deletes. The add helper computes its own set of existing controllers from
        // UserNumbers.
        await SendAddPacketsForNewControllersAsync(db, cardholderId, newUagId, oldControllerIds.ToList());
    }

    //------------------------------------------------------------------
    // Department / UAG assignment helpers.
    //
    // Rule: a cardholder is either directly assigned to a UAG, or to
    // groups that hold the UAG (via Department.UAGId → Department.RegionMaps).
    // Direct membership is stored as CardholderMap with TemplateType.None.
    // Newly-generated regions (children of a user's active region) receive the
    // creating user's per-template CardholderGeneratedRegionMaps.
    //------------------------------------------------------------------

    private async Task BulkAssignRegionAsync(quadavanDbContext db, CardHolder cardholder, int regionId)
    {
        // Idempotent: skip if the link already exists.
        if (await db.RegionMaps.AnyAsync(x =>
            x.MapType == RegionMapType.CardholderMap &&
            x.PrimaryId == cardholder.Id &&
            x.RegionId == regionId))
            return;

        // AddAsync only tracks the new map. The query below reads the database, so it will not
        // return this unsaved row.
        await db.RegionMaps.AddAsync(new RegionMap
        {
            MapType = RegionMapType.CardholderMap,
            RegionId = regionId,
            PrimaryId = cardholder.Id
        });

        // Recalculate cardholder.RegionId to the narrowest region ID from memberships
        var regionIds = await db.RegionMaps
            .Where(m => m.MapType == RegionMapType.CardholderMap && m.PrimaryId == cardholder.Id)
            .Select(m => m.RegionId)
            .ToListAsync();
        // The unsaved new membership is appended by hand, so the recalculation includes it.
        regionIds.Add(regionId);

        // A single membership becomes the RegionId directly. Several are combined by the region
        // service. For example, no prior maps plus 9 gives RegionId 9, while a prior [5] plus 9
        // gives [5, 9] and a generated region.
        cardholder.RegionId = regionIds.Count == 1 
            ? regionIds[0] 
            : await _regionsAppService.GetInternalGeneratedRegionAsync(regionIds);
    }

    private async Task BulkUnassignRegionAsync(quadavanDbContext db, CardHolder cardholder, int regionId)
    {
        // Only the exact cardholder–region link is removed. The call is a no-op when that link
        // does not exist.
        var map = await db.RegionMaps.FirstOrDefaultAsync(x =>
            x.MapType == RegionMapType.CardholderMap && x.PrimaryId == cardholder.Id && x.RegionId == regionId);
        if (map == null) return;
        // Remove only marks the row. The query below still sees it in the database, which is why
        // it filters out regionId explicitly.
        db.RegionMaps.Remove(map);

        // Recalculate cardholder.RegionId to the narrowest region ID from remaining memberships
        var remainingRegionIds = await db.RegionMaps
            .Where(m => m.MapType == RegionMapType.CardholderMap && m.PrimaryId == cardholder.Id && m.RegionId != regionId)
            .Select(m => m.RegionId)
            .ToListAsync();

        // With no memberships left, the cardholder falls back to the system default region and
        // gets a map for it, so it always keeps at least one CardholderMap.
        if (remainingRegionIds.Count == 0)
        {
            // Fall back to system default region when no memberships remain.
            cardholder.RegionId = CachedManager.Instance.GetSystemDefaultRegionId();
            await db.RegionMaps.AddAsync(new RegionMap
            {
                MapType = RegionMapType.CardholderMap,
                RegionId = cardholder.RegionId.Value,
                PrimaryId = cardholder.Id
            });
        }
        else if (remainingRegionIds.Count == 1)
        {
            cardholder.RegionId = remainingRegionIds[0];
        }
        else
        {
            // For example, remaining [4, 8] gives a generated region, while remaining [4] gives
            // RegionId 4.
            cardholder.RegionId = await _regionsAppService.GetInternalGeneratedRegionAsync(remainingRegionIds);
        }
    }

    /// <summary>
    /// Returns the names of the cardholder's non-deleted mapped regions, joined with "; " and
    /// without repeated names. It returns an empty string when there are none.
    /// </summary>
    private async Task<string> GetAssignedRegionNamesAsync(quadavanDbContext db, int cardholderId)
    {
        // RegionMaps (from Department.RegionMaps when created via buildTempUser,
        // or directly via BulkAssign).
        var regionMapIds = await db.RegionMaps
            .Where(m => m.MapType == RegionMapType.CardholderMap && m.PrimaryId == cardholderId)
            .Select(m => m.RegionId)
            .ToListAsync();

        var names = new List<string>();
        if (regionMapIds.Count > 0)
        {
            var list = await db.Regions
                .Where(r => regionMapIds.Contains(r.Id) && !r.IsDeleted)
                .Select(r => r.Name)
                .ToListAsync();
            names.AddRange(list);
        }

        return string.Join("; ", names.Distinct());
    }

    public async Task ImportCardholderDataFromCvs(ImportCardholderDataInput input)
    {
        // Empty input returns before any instance field is set and before the operator event is
        // raised.
        if (string.IsNullOrEmpty(input.CsvB64)) return;

        // Convert.FromBase64String throws FormatException on text that is not valid base64, and
        // the exception propagates to the caller.
        var bytes = Convert.FromBase64String(input.CsvB64);
        _csvContent = Encoding.UTF8.GetString(bytes);

        // Resets the result log for this import. Every row and warning from the background pass is
        // appended after this header.
        _importedCardholderLog = "Status, Result, Firstname, Lastname, Email, EmployeeId, Detail" + Environment.NewLine;

        // Tenant and user are captured here because the background pass runs under its own session
        // built from these values.
        _tenantId = AbpSession.TenantId;
        _userId = (int)GetCurrentUser().Id;

        // Fall back to the system-flagged default department when the caller
        // didn't pick one.
        var defaultDepartmentId = input.DefaultDepartmentId;
        // A non-positive id means no department was chosen. The ReadOnly department is used
        // instead, or id 1 when none exists.
        if (defaultDepartmentId <= 0)
        {
            var systemDefaultDept = await _departmentRepository.FirstOrDefaultAsync(x => x.ReadOnly == true);
            defaultDepartmentId = systemDefaultDept?.Id ?? 1;
        }

        // Pre-build custom field map from header row
        var headerLine = new StringReader(_csvContent).ReadLine();
        // Only the header line is parsed here. Each column index is mapped to a custom field id
        // and type, and an empty map is used when there is no header.
        _customFieldMap = headerLine != null
            ? await BuildCustomFieldMapAsync(ParseCsvLine(headerLine))
            : new Dictionary<int, (int, CustomDataType)>();

        // StartNew with an async lambda returns a Task<Task>, and awaiting it waits only until the
        // background method reaches its first incomplete await. The operator event below is
        // therefore raised while rows are still being imported. The background method reads the
        // instance fields set above.
        // The request's unit of work does not flow into the background, which outlives it.
        Task<Task> background;
        using (ExecutionContext.SuppressFlow())
            background = Task.Factory.StartNew(() => ProcessImportCardholderDataBackground(defaultDepartmentId), CancellationToken.None);
        await background;

        // AbpSession.UserId.Value throws InvalidOperationException when no user is signed in. The
        // operator's regions are combined into one region for the event.
        var regionIds = await GetRegionIdsByOperatorAsync(AbpSession.UserId.Value);
        var regionId = await _regionsAppService.GetInternalGeneratedRegionAsync(regionIds);
        await EventServiceClient.RaiseOperatorEventAsync(EventCode._258_PerformedCardholdersImportCode, _userId, L("PerformedCardholdesImport") ?? "", regionId);
    }

    private async Task ProcessImportCardholderDataBackground(int defaultDepartmentId)
    {
        // The rows are imported in a session and unit of work of their own.
        using var session = AbpSession.Use(_tenantId, _userId);
        using var uow = _unitOfWorkManager.Begin(System.Transactions.TransactionScopeOption.Suppress);
        // Cards parsed from F106 ajax_save for #credential.
        var createdCardholders = new List<CardHolder>();
        var createdControllerCheckLists = new List<List<int>>();

        using (var db = quadavanServiceDbContext.CreateDbContext())
        {
            // Blank lines are dropped by RemoveEmptyEntries. Index 0 is the header, and the early
            // return skips the import-file record entirely.
            var lines = _csvContent.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length == 0) return;

            // Use the pre-built custom field map (built in ImportCardholderDataFromCvs)
            var customFieldMap = _customFieldMap ?? new Dictionary<int, (int FieldId, CustomDataType Type)>();

            // Columns are read by position: first name, surname, email, employee id, credential
            // group name, card data, department, UAG, title and company, in the order of the known
            // header labels.
            for (int i = 1; i < lines.Length; i++)
            {
                var fields = ParseCsvLine(lines[i]);
                // First name, surname and email must all be present. For example, "Ann,,x" is
                // logged as FAILURE,Missing,Ann,,x, and a line with fewer than three fields is
                // logged as Malformed.
                if (fields.Length < 3 || string.IsNullOrEmpty(fields[0]) || string.IsNullOrEmpty(fields[1]) || string.IsNullOrEmpty(fields[2]))
                {
                    _importedCardholderLog += (fields != null && fields.Length >= 3 ? $"FAILURE,Missing,{fields[0]},{fields[1]},{fields[2]}" : $"FAILURE,Malformed,,,") + Environment.NewLine;
                    continue;
                }

                // Any exception in a row logs FAILURE and moves on to the next row. Rows and maps
                // saved earlier in that row stay saved.
                try
                {
                    var firstName = fields[0].Trim();
                    var surname = fields[1].Trim();
                    var email = fields[2].Trim();
                    var employeeId = fields.Length > 3 ? fields[3].Trim() : null;

                    // Card
                    var credentialGroupName = fields.Length > 4 ? fields[4].Trim() : null;
                    var rawCardData = fields.Length > 5 ? fields[5].Trim() : "";

                    // Dept/UAG per row (with fallback to user's session template)
                    var sessionUser = GetCurrentUser();
                    // The signed-in user's template supplies a fallback. A Department template
                    // gives the department id, and a UAG template with a positive key gives the
                    // UAG id.
                    var sessionDeptId = sessionUser.TemplateTypeId == (int)TemplateType.Department ? sessionUser.TemplateKeyId : 0;
                    var sessionUagId = sessionUser.TemplateTypeId == (int)TemplateType.UAG && sessionUser.TemplateKeyId > 0 ? sessionUser.TemplateKeyId : (int?)null;
                    var (rowDepartmentId, rowUagId, uagManuallyAssigned) = await ResolveDeptAndUagAsync(
                        db, fields.Length > 6 ? fields[6].Trim() : null,
                        fields.Length > 7 ? fields[7].Trim() : null,
                        sessionDeptId == 0 ? defaultDepartmentId : sessionDeptId,
                        sessionUagId);

                    // UAGId is 0 when no UAG was resolved. RegionId 0 is only a placeholder until
                    // the region is worked out below.
                    var cardholder = new CardHolder
                    {
                        FirstName = firstName,
                        LastName = surname,
                        Email = email,
                        EmployeeId = employeeId,
                        Title = fields.Length > 8 ? fields[8].Trim() : null,
                        CompanyName = fields.Length > 9 ? fields[9].Trim() : null,
                        UAGId = rowUagId ?? 0,
                        UAGLinked = uagManuallyAssigned,
                        RegionId = 0,
                        TenantId = _tenantId
                    };
                    db.CardHolders.Add(cardholder);
                    // Saved first so cardholder.Id is available to the region maps, custom fields
                    // and requests that follow.
                    await db.SaveChangesAsync();

                    // Department: explicit Dept column → otherwise pick a Department attached to this UAG
                    // (Department.UAGId → Department.RegionMaps); attached dept IDs are cached per UAG across
                    // successful CSV rows (FillEmployeeIdAndRegion when Cardholder.DepartmentId == 0).
                    if (uagManuallyAssigned)
                    {
                        // When a UAG is linked, DepartmentId is left null and the resolved
                        // department id is stored as the RegionId of a CardholderMap instead.
                        cardholder.DepartmentId = null;
                        db.RegionMaps.Add(new RegionMap
                        {
                            MapType = RegionMapType.CardholderMap,
                            RegionId = rowDepartmentId,
                            PrimaryId = cardholder.Id
                        });
                        await db.SaveChangesAsync();
                    }
                    else
                    {
                        cardholder.DepartmentId = rowDepartmentId;
                    }

                    // Region. For DepartmentRegionMap we mint a child of the dept's
                    // first region — same pattern as buildTempUser and
                    // CredentialAppService.AssignRegionIfNeededAsync. Falls through
                    // to GetInternalGeneratedRegionAsync (parent) if the dept has
                    // no regions, matching buildTempUser's historical fallback.
                    if (uagManuallyAssigned)
                    {
                        // Picks up the CardholderMap just written with the department id, falling
                        // back to the system default region when none is found.
                        cardholder.RegionId = await db.RegionMaps
                            .Where(m => m.MapType == RegionMapType.CardholderMap && m.PrimaryId == cardholder.Id)
                            .Select(m => (int?)m.RegionId)
                            .FirstOrDefaultAsync()
                            ?? CachedManager.Instance.GetSystemDefaultRegionId();
                    }
                    else if (rowDepartmentId <= 0)
                    {
                        cardholder.RegionId = CachedManager.Instance.GetSystemDefaultRegionId();
                    }
                    else
                    {
                        // Reads the region of the department's UAG. The value is null when the
                        // department has no UAG or that UAG has no region, and the operator's
                        // regions are used instead.
                        var deptRegionId = await db.Departments
                            .Where(x => x.Id == rowDepartmentId)
                            .Select(x => x.UAG.RegionId)
                            .FirstOrDefaultAsync();

                        cardholder.RegionId = deptRegionId.HasValue
                            ? await _regionsAppService.GetInternalGeneratedRegionAsync(new List<int> { deptRegionId.Value })
                            : await _regionsAppService.GetInternalGeneratedRegionAsync(
                                await GetRegionIdsByOperatorAsync(AbpSession.UserId));
                    }
                    await db.SaveChangesAsync();

                    await WriteCustomFieldsAsync(db, cardholder.Id, customFieldMap, fields);

                    // A linked UAG assigns the cardholder through AssignCardHolderToUAGAsync.
                    // Otherwise a user-config request is sent straight away.
                    if (uagManuallyAssigned && rowUagId.HasValue)
                        await AssignCardHolderToUAGAsync(rowUagId.Value, cardholder.Id);
                    else
                        await CardHolderServiceClient.SendUserConfigRequestAsync(cardholder.Id);

                    // Write imported card to WmsCredential (AddCredentialRow fires inside commit)
                    if (!string.IsNullOrEmpty(rawCardData))
                    {
                        // Card data is a type code followed by '#'-separated card tokens, and each
                        // token splits on '|'. For example, "1#12|3456|2" has type 1 and one card.
                        var parsedData = rawCardData.Split('#');
                        string encPin = null;

                        // Duplicate PIN check: for PINCompatible credential groups, compare the
                        // cardholder's target controllers against existing UserNumbers with the
                        // same PIN. Must run BEFORE creating WmsCredential(s).
                        if (parsedData[0] == "2")
                        {
                            var credGroup = await db.CredentialGroups
                                .AsNoTracking()
                                .FirstOrDefaultAsync(g => g.Name == credentialGroupName && !g.IsDeleted);

                            // The duplicate-PIN check runs only for PIN-capable credential groups
                            // found by exact name among non-deleted groups.
                            if (credGroup?.Type is ControllerCredentialType.PinOnly or ControllerCredentialType.CardOrPin or ControllerCredentialType.CardAndPin or ControllerCredentialType.PIN)
                            {
                                var controllerIds = await GetControllerIdsForCardholderCurrentUagAsync(db, cardholder);
                                encPin = await CheckImportPinDuplicateAsync(db, parsedData[1].Trim(), controllerIds, null, cardholder);
                                // This continue belongs to the row loop. The cardholder stays
                                // created, but no SUCCESS line is logged and no card is parsed for
                                // this row.
                                if (encPin == null) continue; // already logged WARNING, skip card
                            }
                        }

                        // Index 0 is the type code, so card tokens start at 1. Empty tokens, such
                        // as one produced by a trailing '#', are skipped.
                        for (int c = 1; c < parsedData.Length; c++)
                        {
                            if (string.IsNullOrEmpty(parsedData[c])) continue;
                            var splitData = parsedData[c].Split('|');

                            var addCred = new WmsCredential
                            {
                                CardHolderId = cardholder.Id,
                                Status = CredentialStatus.Active
                            };

                            // The position of each part depends on the type. For example, type 1
                            // with "12|3456|2" gives site code 12, card 3456 and issue level 2. A
                            // missing or unparsable issue level defaults to 1.
                            switch (parsedData[0])
                            {
                                case "0":
                                    addCred.IssueLevel = (byte)(int.TryParse(splitData.ElementAtOrDefault(1), out var il) ? il : 1);
                                    break;
                                case "1":
                                    addCred.SiteCode = ulong.TryParse(splitData.ElementAtOrDefault(0), out var fc) ? fc : 0;
                                    addCred.CardNumber = splitData.ElementAtOrDefault(1) ?? "";
                                    addCred.IssueLevel = (byte)(int.TryParse(splitData.ElementAtOrDefault(2), out var il1) ? il1 : 1);
                                    break;
                                case "2":
                                    addCred.IssueLevel = (byte)(int.TryParse(splitData.ElementAtOrDefault(3), out var il2) ? il2 : 1);
                                    break;
                                case "3":
                                    // Unlike type 1, an unparsable site code here becomes null
                                    // rather than 0.
                                    addCred.SiteCode = ulong.TryParse(splitData.ElementAtOrDefault(0), out var f3) ? f3 : null;
                                    addCred.CardNumber = splitData.ElementAtOrDefault(1) ?? "";
                                    addCred.IssueLevel = (byte)(int.TryParse(splitData.ElementAtOrDefault(2), out var il3) ? il3 : 1);
                                    break;
                                case "4":
                                    addCred.CardNumber = splitData.ElementAtOrDefault(1);
                                    addCred.IssueLevel = (byte)(int.TryParse(splitData.ElementAtOrDefault(2), out var il4) ? il4 : 1);
                                    break;
                                case "5":
                                    // The first part is read as hexadecimal and stored in decimal,
                                    // so "1A" becomes "26". Invalid hex throws, and the row is
                                    // logged as FAILURE.
                                    addCred.CardNumber = Convert.ToInt64(splitData[0], 16).ToString() ?? "";
                                    addCred.IssueLevel = (byte)(int.TryParse(splitData.ElementAtOrDefault(2), out var il5) ? il5 : 1);
                                    break;
                                case "6":
                                    addCred.CardNumber = splitData.ElementAtOrDefault(0) ?? "";
                                    addCred.IssueLevel = (byte)(int.TryParse(splitData.ElementAtOrDefault(1), out var il6) ? il6 : 1);
                                    break;
                            }

                            // Import-specific duplicate window: 2 seconds instead of 2 hours.
                            var existingCredential = await db.Credentials
                                .FirstOrDefaultAsync(c =>
                                    c.CardNumber == addCred.CardNumber &&
                                    c.SiteCode == addCred.SiteCode &&
                                    c.CreationTime.AddSeconds(2) >= addCred.CreationTime &&
                                    c.Status != CredentialStatus.Void);

                            // A non-void credential with the same card number and site code,
                            // created within two seconds before this object's CreationTime, skips
                            // this token and moves to the next.
                            if (existingCredential != null) continue;

                            // Track parsed cards for the per-cardholder diff/send pass below.
                            // No DB write here — CredentialAppService.CreateCredentialAsync
                            // handles persistence + AddCredentialRow via CallbackHelper.
                            var credObj = Enum.ToObject(typeof(ControllerCredentialType), Convert.ToInt32(parsedData[0]));
                            // GetName returns null for a code that is not a defined
                            // ControllerCredentialType, and the cardholder is then not queued.
                            var credTypeName = Enum.GetName(typeof(ControllerCredentialType), credObj);
                            if (credTypeName != null)
                                createdCardholders.Add(cardholder);
                            // The loop stops at the first token that passes the duplicate check,
                            // so each row queues its cardholder at most once.
                            break;
                        }
                    }

                    // The detail column is left empty on success.
                    _importedCardholderLog += $"SUCCESS,Created,{firstName},{surname},{email},{employeeId},{System.Environment.NewLine}";
                }
                catch (Exception ex)
                {
                    // The inner exception's message is preferred because it usually carries the
                    // underlying database error.
                    var detail = ex.InnerException?.Message ?? ex.Message;
                    _importedCardholderLog += $"FAILURE,Error,{fields[0]},{fields[1]},{fields[2]},{detail}{System.Environment.NewLine}";
                }
            }

            // Record the import in WmsImportFile
            var logFilePath = $"{_tenantId.ToString()}/cardholders/imports";
            // The object name combines the current day, tenant, user and tick count, so repeated
            // imports by the same user produce different names.
            var logObjectName = $"{DateTime.Now:dd-MM-yyyy}/cardholders_{_tenantId}_{_userId}_{DateTime.Now.Ticks}";
            var logFile = new WmsImportFile { Path = logFilePath, ObjectName = logObjectName, Type = WmsImportTypes.Cardholders, Source = ImportSources.Admin, CreatedByUserId = _userId, TenantId = _tenantId };
            db.WmsImportFiles.Add(logFile);
            await db.SaveChangesAsync();
        }

        // ------------------------------------------------------------------
        // Per-cardholder controller allocation pass — runs after the per-row
        // commits, outside the per-row db scope.
        // ------------------------------------------------------------------

        async Task addHelper(int cidIdx, Func<Task> op)
        {
            // Cardholders without a positive Id are skipped.
            var card = createdCardholders[cidIdx];
            if (card.Id <= 0) return;
            await op();
        }

        for (int cidIdx = 0; cidIdx < createdCardholders.Count; cidIdx++)
        {
            await addHelper(cidIdx, async () =>
            {
                // Each cardholder is checked with its own short-lived context, disposed when the
                // lambda ends.
                using var checkDb = quadavanServiceDbContext.CreateDbContext();
                var controllerIds = await GetControllerIdsForCardholderCurrentUagAsync(checkDb, createdCardholders[cidIdx]);

                // One controller counts as allocated, none as unallocated and more than one as too
                // many. For example, [4, 9] raises event 150 with the cardholder's id as text.
                OperationResult allocationResult = controllerIds.Count > 1
                    ? OperationResult.TooManyControllerFound
                    : controllerIds.Count == 0
                        ? OperationResult.Unallocated
                        : OperationResult.Allocated;

                switch (allocationResult)
                {
                    case OperationResult.TooManyControllerFound:
                        // The event is attributed to the operator who ran the import.
                        await EventServiceClient.RaiseOperatorEventAsync(EventCode._150_MultipleControllerFoundForCardHolderCode, _userId, createdCardholders[cidIdx].Id.ToString());
                        break;

                    case OperationResult.Allocated:
                        createdControllerCheckLists.Add(controllerIds);
                        break;

                    case OperationResult.Unallocated:
                        break;
                }
            });
        }

        // Only rows that produced a queued card reach this point.
        if (createdCardholders.Count == 0) return;

        // Dispatch in background: the comms service sends each card holder to its controllers.
        _ = Task.Run(() => _ = Task.WhenAll(createdCardholders.Select(c => CardHolderServiceClient.SendUserConfigRequestAsync(c.Id))));
    }

    /// <summary>
    /// Returns the encrypted PIN when it is free on every given controller. Returns null and
    /// appends a WARNING line when it is already used.
    /// </summary>
    private async Task<string?> CheckImportPinDuplicateAsync(
        quadavanDbContext db, string pinCode,
        List<int> controllerIds, int? excludeCredentialId, CardHolder cardholder)
    {
        // With no target controllers there is nothing to clash with, so the PIN is encrypted and
        // returned without a query.
        if (controllerIds.Count == 0)
        {
            return CryptoPrivate.EncryptCredential(pinCode);
        }

        var encPin = CryptoPrivate.EncryptCredential(pinCode);

        // The encrypted PIN is compared with the stored PIN and both duress codes on each target
        // controller.
        var query = db.UserNumbers
            .Where(u => controllerIds.Contains(u.ControllerId)
                && (u.PinCode == encPin || u.DuressCode1 == encPin || u.DuressCode2 == encPin));

        // Lets a credential being edited ignore its own user numbers. The import passes null, so
        // nothing is excluded.
        if (excludeCredentialId.HasValue)
            query = query.Where(u => u.CredentialId != excludeCredentialId.Value);

        if (await query.AnyAsync())
        {
            _importedCardholderLog += $"WARNING,PinDuplicate,{cardholder.FirstName},{cardholder.LastName},{cardholder.Email},{cardholder.EmployeeId},PIN already in use on controller{Environment.NewLine}";
            return null;
        }

        return encPin;
    }

    /// <summary>
    /// Starts from the fallbacks. A found department replaces the department id, and a found UAG
    /// name always wins over a department's UAG. An unknown name logs a WARNING and keeps the
    /// fallback.
    /// </summary>
    private async Task<(int DepartmentId, int? UagId, bool uagManuallyAssigned)> ResolveDeptAndUagAsync(
        quadavanDbContext db, string? deptName, string? uagName, int fallbackDeptId, int? fallbackUagId = null)
    {
        int departmentId = fallbackDeptId;
        int? uagId = fallbackUagId;
        // A UAG coming from the session template already counts as linked.
        var uagLinked = fallbackUagId != null;

        if (!string.IsNullOrEmpty(deptName))
        {
            var dept = await db.Departments.FirstOrDefaultAsync(x => x.IsDeleted == false && x.Name == deptName);
            if (dept != null)
            {
                departmentId = dept.Id;
                // The department's own UAG is used only when the row has no UAG column value. For
                // example, department "Ops" with UAGId 7 and no UAG column gives (Ops.Id, 7,
                // true).
                if (string.IsNullOrEmpty(uagName) && dept.UAGId is > 0)
                {
                    uagId = dept.UAGId;
                    uagLinked = true;
                }
            }
            else
                _importedCardholderLog += $"WARNING,Department '{deptName}' not found{Environment.NewLine}";
        }

        if (!string.IsNullOrEmpty(uagName))
        {
            var uag = await db.UnifiedAccessGroups.FirstOrDefaultAsync(x => x.IsDeleted == false && x.Name == uagName);
            if (uag != null)
            {
                uagId = uag.Id;
                uagLinked = true;
            }
            else
                _importedCardholderLog += $"WARNING,UAG '{uagName}' not found{Environment.NewLine}";
        }
        return (departmentId, uagId, uagLinked);
    }

    private async Task<Dictionary<int, (int FieldId, CustomDataType Type)>> BuildCustomFieldMapAsync(string[] headers)
    {
        // These labels are the fixed columns 0–9. Matching ignores case, and every other header is
        // treated as a possible custom field.
        var knownLabels = new[] { "First Name", "Surname", "Email", "Employee ID", "Card Holder Class", "Card Data", "Department", "User Access Group", "User Title", "Company" };
        var result = new Dictionary<int, (int, CustomDataType)>();
        for (int i = 0; i < headers.Length; i++)
        {
            var label = headers[i].Trim();
            if (knownLabels.Any(k => k.Equals(label, StringComparison.OrdinalIgnoreCase))) continue;

            try
            {
                var fields = await _customFieldAppService.GetAll(new GetAllWmsCommonsInput { Filter = label });
                // The service filter narrows the candidates, but only an exact, case-sensitive
                // match on the translated label is mapped. Any lookup exception leaves that column
                // unmapped.
                var match = fields.Items.FirstOrDefault(x => x.TranslatedResText == label);
                if (match != null)
                    result[i] = (match.Id, match.CustomType);
            }
            catch { }
        }
        return result;
    }

    private async Task WriteCustomFieldsAsync(quadavanDbContext db, int cardholderId,
        Dictionary<int, (int FieldId, CustomDataType Type)> customFieldMap, string[] row)
    {
        // With no custom columns, no query is issued.
        if (customFieldMap.Count == 0) return;

        // Dates are read day-first in the listed formats, with one or two digits for day and
        // month.
        var culture = new CultureInfo("en-AU");
        var dateFormats = new[] { "d/MM/yyyy", "dd/MM/yyyy", "d/M/yyyy", "dd/M/yyyy" };
        // The cardholder's maps are loaded once, so each field updates its existing map rather
        // than adding a second one.
        var existingMaps = await db.CustomMaps
            .Where(m => m.MapType == MappingType.Cardholder && m.PrimaryId == cardholderId)
            .ToListAsync();

        bool anyChanged = false;

        foreach (var kvp in customFieldMap)
        {
            // Rows shorter than the header, or with blank cells, leave that field untouched.
            if (kvp.Key >= row.Length) continue;
            var rawValue = row[kvp.Key].Trim();
            if (string.IsNullOrEmpty(rawValue)) continue;

            var (fieldId, fieldType) = kvp.Value;

            var map = existingMaps.FirstOrDefault(m => m.ItemId == fieldId);
            if (map == null)
            {
                map = new CustomMap { MapType = MappingType.Cardholder, PrimaryId = cardholderId, ItemId = fieldId, TenantId = _tenantId };
                db.CustomMaps.Add(map);
                anyChanged = true;
            }

            switch (fieldType)
            {
                case CustomDataType.Number:
                    // Unparsable numbers are ignored, and the map keeps its previous value.
                    if (int.TryParse(rawValue, out var number) && map.Number != number) { map.Number = number; anyChanged = true; }
                    break;
                case CustomDataType.Date:
                    if (DateTime.TryParseExact(rawValue, dateFormats, culture, DateTimeStyles.None, out var singleDate)
                        && map.DateTime1 != singleDate)
                    {
                        // Stored with Kind set to Utc. The clock value itself is not converted.
                        map.DateTime1 = DateTime.SpecifyKind(singleDate, DateTimeKind.Utc);
                        anyChanged = true;
                    }
                    break;
                case CustomDataType.DateRange:
                    // Expects exactly "start - end", with or without spaces around the hyphen. A
                    // value with any other number of parts is ignored.
                    var rangeParts = rawValue.Split(new[] { " - ", " -", "- ", "-" }, StringSplitOptions.None);
                    if (rangeParts.Length == 2
                        && DateTime.TryParseExact(rangeParts[0].Trim(), dateFormats, culture, DateTimeStyles.None, out var rangeStart)
                        && DateTime.TryParseExact(rangeParts[1].Trim(), dateFormats, culture, DateTimeStyles.None, out var rangeEnd))
                    {
                        if (map.DateTime1 != rangeStart) { map.DateTime1 = DateTime.SpecifyKind(rangeStart, DateTimeKind.Utc); anyChanged = true; }
                        if (map.DateTime2 != rangeEnd) { map.DateTime2 = DateTime.SpecifyKind(rangeEnd, DateTimeKind.Utc); anyChanged = true; }
                    }
                    break;
                case CustomDataType.TextWithTimeout:
                    var timeoutParts = rawValue.Split(new[] { " - ", " -", "- ", "-" }, StringSplitOptions.None);
                    if (timeoutParts.Length == 0) break;
                    // Keeps the text before the first hyphen. When there is more than one part,
                    // the last part is read as the expiry date.
                    if (map.Text != timeoutParts[0].Trim()) { map.Text = timeoutParts[0].Trim(); anyChanged = true; }
                    if (timeoutParts.Length > 1
                        && DateTime.TryParseExact(timeoutParts[timeoutParts.Length - 1].Trim(), dateFormats, culture, DateTimeStyles.None, out var to))
                    {
                        var toUtc = DateTime.SpecifyKind(to, DateTimeKind.Utc);
                        if (map.DateTime1 != toUtc) { map.DateTime1 = toUtc; anyChanged = true; }
                    }
                    break;
                default:
                    if (map.Text != rawValue) { map.Text = rawValue; anyChanged = true; }
                    break;
            }
        }

        // One save covers all new and changed maps for this cardholder.
        if (anyChanged)
            await db.SaveChangesAsync();
    }

    /// <summary>
    /// Splits on commas outside double quotes and drops the quote characters without trimming. For
    /// example, a,"b,c",d gives [a, b,c, d], and an empty line gives one empty field.
    /// </summary>
    private static string[] ParseCsvLine(string line)
    {
        var result = new List<string>();
        var current = new StringBuilder();
        bool inQuotes = false;

        foreach (var c in line)
        {
            if (c == '"') { inQuotes = !inQuotes; continue; }
            if (c == ',' && !inQuotes) { result.Add(current.ToString()); current.Clear(); continue; }
            current.Append(c);
        }
        // The final field is always added, so a trailing comma yields a trailing empty field.
        result.Add(current.ToString());
        return result.ToArray();
    }
}
