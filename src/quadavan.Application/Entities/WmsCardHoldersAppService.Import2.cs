/*
 * Imports cardholders from the CSV text in _csvContent. Each data row is matched to an existing
 * cardholder by employee ID, or failing that by credential raw data, and is then updated or
 * created. Then a credential is updated or created, user numbers are allocated on the controllers
 * of the cardholder's linked UAG, and custom fields are written. Every processed row appends a
 * result line to _importedCardholderLog. After the loop that log is cached as a CSV file and a
 * report-complete notification is sent. One DbContext serves the whole call, changes are saved
 * step by step rather than once at the end, and _sem serialises user number allocation.
 */
using Abp.Authorization;
using Abp.BackgroundJobs;
using Abp.UI;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System.Globalization;
using System.IO;
using System.Text;
using quadavan.Authorization.Users;
using quadavan.Dto;
using quadavan.Entities.Dtos;
using quadavan.EntityFrameworkCore;
using quadavan.Services;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    public partial class WmsCardHoldersAppService : quadavanMELLALIOAppServiceBase<DeviceDto>, IWmsCardHoldersAppService
    {
        /// <summary>
        /// defaultDepartmentId only applies to newly created cardholders. Existing ones fall back
        /// to their own department. _csvContent must be set before the call, because StringReader
        /// rejects null.
        /// </summary>
        public virtual async Task Import2Async(int defaultDepartmentId)
        {
            // Day-first formats with one- or two-digit day and month and a four-digit year. Any
            // other layout leaves the date null instead of failing the row.
            string[] dateFormats = { "d/MM/yyyy", "dd/MM/yyyy", "d/M/yyyy", "dd/M/yyyy" };
            var ausDateCulture = new CultureInfo("en-AU");

            using var db = quadavanServiceDbContext.CreateDbContext();
            using var reader = new StringReader(_csvContent);

            // A null map becomes empty, so no custom fields are written. Keys are compared with
            // department-mapped item IDs further down.
            var cfMap = _customFieldMap ?? new Dictionary<int, (int, CustomDataType)>();
            // Lives for the whole import, so each controller's device config is read and
            // deserialised at most once.
            var capCache = new Dictionary<int, int>(); // controllerId → user capacity

            string? line;
            int rowIndex = 0;
            bool isFirstLine = true;

            // The first line is always treated as a header. rowIndex then counts data rows from 1,
            // including rows later skipped as too short.
            while ((line = reader.ReadLine()) != null)
            {
                if (isFirstLine)
                {
                    isFirstLine = false;
                    continue; // skip header row
                }

                rowIndex++;

                var cols = ParseCsvLine(line);
                // Rows with fewer than 13 columns are dropped without a log line. Extra columns
                // are kept and passed to WriteCustomFieldsAsync.
                if (cols.Length < 13) continue;

                string firstName      = cols[0].Trim();
                string lastName       = cols[1].Trim();
                string email          = cols[2].Trim();
                string employeeId     = cols[3].Trim();
                string rawCardData    = cols[4].Trim();
                string credGroupName  = cols[5].Trim();
                string siteCodeStr    = cols[6].Trim();
                string cardNumStr     = cols[7].Trim();
                string pinCode        = cols[8].Trim();
                string departmentPath = cols[9].Trim();
                string uagName        = cols[10].Trim();
                string startDateStr   = cols[11].Trim();
                string endDateStr     = cols[12].Trim();

                // Blank or non-numeric site code and card number become null. That blocks raw-data
                // calculation and stores a null site code.
                ulong? siteCode = ulong.TryParse(siteCodeStr, out var sc) ? sc : (ulong?)null;
                ulong? cardNum  = ulong.TryParse(cardNumStr,  out var cn) ? cn : (ulong?)null;

                CredentialGroup? credGroup = null;
                // An unknown group name falls back to whatever credential group the database
                // returns first. A blank name leaves credGroup null.
                if (!string.IsNullOrEmpty(credGroupName))
                    credGroup = await db.CredentialGroups.FirstOrDefaultAsync(x => x.Name == credGroupName)
                        ?? await db.CredentialGroups.FirstOrDefaultAsync();

                // Calculate rawCardData if not provided
                if (string.IsNullOrEmpty(rawCardData) && credGroup != null && siteCode.HasValue && cardNum.HasValue && credGroup.Technology != 0)
                {
                    // Only reached when raw data is blank, a group was found, both numbers parsed
                    // and the group's Technology is non-zero. Otherwise rawCardData stays empty
                    // and no credential work happens.
                    rawCardData = await CardFormatHelper.CalcRawCardData(new CardInfo
                    {
                        Technology = credGroup.Technology,
                        SiteCode = siteCode.Value,
                        CardNumber = cardNum.Value
                    });
                }

                CardHolder? cardholder = null;

                // 1. Lookup by EmployeeId
                if (!string.IsNullOrEmpty(employeeId))
                    cardholder = await db.CardHolders.FirstOrDefaultAsync(x => !x.IsDeleted && x.EmployeeId == employeeId);

                // 2. Fallback: lookup by credential RawData
                if (cardholder == null && !string.IsNullOrEmpty(rawCardData))
                {
                    var existingCred = await db.Credentials.FirstOrDefaultAsync(x => !x.IsDeleted && x.RawData == rawCardData);
                    // A credential with no linked cardholder does not identify one, so the row
                    // goes on to create a new cardholder.
                    if (existingCred != null && existingCred.CardHolderId != null)
                        cardholder = await db.CardHolders.FirstOrDefaultAsync(x => !x.IsDeleted && x.Id == existingCred.CardHolderId);
                }

                string logResult = "SUCCESS";
                string action;
                string detail;
                // Also set when a user number is created further down. The device notification
                // depends on it.
                bool changed = false;

                if (cardholder != null)
                {
                    // Update existing cardholder if name or dept changed
                    if (!string.IsNullOrEmpty(firstName) && cardholder.FirstName != firstName) { cardholder.FirstName = firstName; changed = true; }
                    // With the first-name check above, blank CSV values never clear stored ones.
                    // Only non-empty values that differ overwrite.
                    if (!string.IsNullOrEmpty(lastName) && cardholder.LastName != lastName) { cardholder.LastName = lastName; changed = true; }
                    if (!string.IsNullOrEmpty(email) && cardholder.Email != email) { cardholder.Email = email; changed = true; }

                    // The cardholder's current department is the fallback, or 0 when it has none,
                    // so the department is re-resolved on every update.
                    var (newDeptId, newUAGId, newUAGLinked) = await ResolveDeptAndUagAsync(db, departmentPath, uagName, cardholder.DepartmentId ?? 0);
                    if (newDeptId != cardholder.DepartmentId) { cardholder.DepartmentId = newDeptId; changed = true; }
                    // A null UAG from the resolver never clears the existing assignment.
                    if (newUAGId.HasValue && (cardholder.UAGId != newUAGId || cardholder.UAGLinked != newUAGLinked))
                    {
                        cardholder.UAGId = newUAGId;
                        cardholder.UAGLinked = newUAGLinked;
                        changed = true;
                    }

                    if (changed)
                    {
                        // Rebuilt from the possibly updated names, and saved only when something
                        // actually changed.
                        cardholder.PanelUserName = TcUtility.BuildPanelUserName(cardholder.FirstName, cardholder.LastName);
                        await db.SaveChangesAsync();
                    }
                    action = changed ? "Updated" : "Unchanged";
                    detail = $"Id={cardholder.Id}";
                }
                else
                {
                    // 3. Create new cardholder
                    if (string.IsNullOrEmpty(lastName))
                    {
                        // A new cardholder needs a last name. The row is logged as FAILED and
                        // skips credentials and custom fields.
                        _importedCardholderLog += $"FAILED,Skipped,{firstName},{lastName},{email},{employeeId},LastName required{Environment.NewLine}";
                        continue;
                    }

                    var (deptId, uagId, uagLinked) = await ResolveDeptAndUagAsync(db, departmentPath, uagName, defaultDepartmentId);

                    cardholder = new CardHolder
                    {
                        FirstName = firstName ?? $"{rowIndex}",
                        LastName = lastName ?? "Import",
                        Email = string.IsNullOrEmpty(email) ? null : email,
                        EmployeeId = string.IsNullOrEmpty(employeeId) ? null : employeeId,
                        DepartmentId = deptId,
                        UAGId = uagId,
                        UAGLinked = uagLinked,
                        TenantId = _tenantId,
                        PanelUserName = TcUtility.BuildPanelUserName(firstName, lastName)
                    };
                    // Blank email and employee ID are stored as null rather than empty strings.
                    db.CardHolders.Add(cardholder);
                    // Saved at once so cardholder.Id is assigned before the region map and
                    // credential reference it.
                    await db.SaveChangesAsync();

                    // Assign default region
                    var defaultRegionId = CachedManager.Instance.GetSystemDefaultRegionId();
                    // No region is assigned when the system default region ID is not positive.
                    if (defaultRegionId > 0)
                    {
                        cardholder.RegionId = defaultRegionId;
                        db.RegionMaps.Add(new RegionMap
                        {
                            MapType = RegionMapType.CardHolder,
                            RegionId = defaultRegionId,
                            PrimaryId = cardholder.Id
                        });
                        await db.SaveChangesAsync();
                    }
                    action = "Created";
                    detail = $"Id={cardholder.Id}";
                }

                // 4. Create credential if raw card data present
                if (!string.IsNullOrEmpty(rawCardData))
                {
                    // Matches on raw data alone, and is re-queried here because the cardholder
                    // branch above may not have loaded it.
                    var existingCred = await db.Credentials.FirstOrDefaultAsync(x => !x.IsDeleted && x.RawData == rawCardData);

                    // Update PIN on the existing credential's user numbers
                    if (existingCred != null && !string.IsNullOrEmpty(pinCode))
                    {
                        // The PIN duplicate check covers the controllers this credential already
                        // has user numbers on, and passes the credential's own ID.
                        var existingUserNumbers = await db.UserNumbers.Where(u => u.CredentialId == existingCred.Id).ToListAsync();
                        // A null result means a duplicate. Otherwise the returned value is what
                        // gets stored, while the duress codes derive from the plain CSV PIN.
                        var pinValue = await CheckImportPinDuplicateAsync(db, pinCode, existingUserNumbers.Select(u => u.ControllerId).ToList(), existingCred.Id, cardholder);
                        if (pinValue != null)
                        {
                            var (d1, d2) = CryptoPrivate.GetDuressPinCodes(pinCode);
                            foreach (var userNumber in existingUserNumbers)
                            {
                                userNumber.PinCode = pinValue;
                                userNumber.DuressCode1 = d1;
                                userNumber.DuressCode2 = d2;
                            }
                            // A credential with no user numbers has nowhere to hold the PIN, so
                            // nothing is saved.
                            if (existingUserNumbers.Count > 0)
                                await db.SaveChangesAsync();
                        }
                        else
                        {
                            // The existing PINs are left untouched and the row is flagged.
                            logResult = "WARNING";
                        }
                    }

                    // Parsed dates keep midnight and are only relabelled as UTC, with no time-zone
                    // conversion. Blank or unparseable text gives null.
                    DateTime? startDate = DateTime.TryParseExact(startDateStr, dateFormats, ausDateCulture, DateTimeStyles.None, out var sd)
                        ? DateTime.SpecifyKind(sd, DateTimeKind.Utc) : (DateTime?)null;
                    DateTime? endDate = DateTime.TryParseExact(endDateStr, dateFormats, ausDateCulture, DateTimeStyles.None, out var ed)
                        ? DateTime.SpecifyKind(ed, DateTimeKind.Utc) : (DateTime?)null;

                    // Update validity dates of the existing credential
                    if (existingCred != null)
                    {
                        bool credChanged = false;
                        // As with names, a null date never clears an existing validity date.
                        if (startDate.HasValue && existingCred.StartDate != startDate) { existingCred.StartDate = startDate; credChanged = true; }
                        if (endDate.HasValue && existingCred.EndDate != endDate) { existingCred.EndDate = endDate; credChanged = true; }
                        if (credChanged)
                            await db.SaveChangesAsync();
                    }

                    // Skip if credential with this RawData already exists
                    if (existingCred == null)
                    {
                        // Without a credential group no credential is created. The row becomes a
                        // WARNING but the cardholder itself is kept.
                        if (credGroup != null)
                        {
                            var credential = new WmsCredential
                            {
                                CardHolderId = cardholder.Id,
                                CredentialGroupId = credGroup.Id,
                                RawData = rawCardData,
                                SiteCode = siteCode,
                                CardNumber = CryptoPrivate.Encrypt(cardNum?.ToString())!,
                                Status = CredentialStatus.Active,
                                StartDate = startDate,
                                EndDate = endDate,
                                TenantId = _tenantId
                            };
                            db.Credentials.Add(credential);
                            // Saved first so the generated Id can be used in the credential's name
                            // and its user numbers.
                            await db.SaveChangesAsync();
                            // The name is persisted by the final save below, even when no user
                            // numbers are added.
                            credential.Name = $"{L("Credential")} {credential.Id}";

                            // Collect UAG controller IDs
                            var controllerIds = new List<int>();
                            // Without a linked UAG the controller list stays empty. No user
                            // numbers are created, and any PIN is checked but not stored.
                            if (cardholder.UAGId.HasValue && cardholder.UAGLinked == true)
                            {
                                // Follows maps of type ControllerAccessGroup whose PrimaryId is
                                // the cardholder's UAG to their access groups, and collects each
                                // controller at most once.
                                controllerIds = await db.MELLALIOMaps
                                    .Join(db.ControllerAccessGroups, cagmap => cagmap.MELLALIOId, mellalio => mellalio.Id, (cagmap, mellalio) => new { cagmap, mellalio })
                                    .Where(x => x.cagmap.MapType == MELLALIOMapType.ControllerAccessGroup && x.cagmap.PrimaryId == cardholder.UAGId.Value && !x.cagmap.IsDeleted)
                                    .Select(x => x.mellalio.ControllerId)
                                    .Distinct()
                                    .ToListAsync();
                            }

                            string? pinCodeValue = null;
                            string? duressCode1 = null;
                            string? duressCode2 = null;
                            // With no PIN in the row the user numbers get null PIN and duress
                            // codes.
                            if (!string.IsNullOrEmpty(pinCode))
                            {
                                // PIN duplicate check across the controllers
                                pinCodeValue = await CheckImportPinDuplicateAsync(db, pinCode, controllerIds, null, cardholder);
                                if (pinCodeValue != null)
                                {
                                    var (d1, d2) = CryptoPrivate.GetDuressPinCodes(pinCode);
                                    duressCode1 = d1;
                                    duressCode2 = d2;
                                }
                                else
                                {
                                    logResult = "WARNING"; // PIN duplicate — cardholder saved without PIN
                                }
                            }

                            // Create UserNumber on each controller in the UAG
                            foreach (var cid in controllerIds)
                            {
                                if (!capCache.ContainsKey(cid))
                                {
                                    // Reads the config row with a null or zero SubType. Its JSON
                                    // supplies UserCapacity.
                                    var capJson = await db.DeviceConfigs.Where(d => d.DeviceId == cid && (d.SubType == null || d.SubType == 0)).Select(d => d.ConfigData).FirstOrDefaultAsync();
                                    // Used when the controller has no config or its capacity is
                                    // not positive.
                                    int cap = 2000; // DEFAULTUSERCAPACITY
                                    if (capJson != null)
                                    {
                                        var configObj = System.Text.Json.JsonSerializer.Deserialize<EnrollmentConfig>(capJson);
                                        if (configObj != null && configObj.UserCapacity > 0)
                                            cap = configObj.UserCapacity;
                                    }
                                    capCache[cid] = cap;
                                }

                                // Use semaphore to prevent concurrent UserNumber creation race
                                await _sem.WaitAsync();
                                // Release sits in finally, so a failed query or save does not
                                // leave the semaphore held.
                                try
                                {
                                    // Re-query inside semaphore to get latest state
                                    var existingUserNos = await db.UserNumbers.Where(u => u.ControllerId == cid).Select(u => u.UserNo).ToListAsync();
                                    // A controller already at capacity is skipped with no log
                                    // entry, so the credential may reach only some controllers.
                                    if (existingUserNos.Count < capCache[cid])
                                    {
                                        // Takes the lowest free number in 1..capacity. For
                                        // example, capacity 3 with existing {1, 3} gives 2.
                                        var newUserNo = Enumerable.Range(1, capCache[cid]).Except(existingUserNos).First();
                                        db.UserNumbers.Add(new UserNumber
                                        {
                                            CredentialId = credential.Id,
                                            ControllerId = cid,
                                            UserNo = newUserNo,
                                            PinCode = pinCodeValue,
                                            DuressCode1 = duressCode1,
                                            DuressCode2 = duressCode2,
                                            TenantId = _tenantId,
                                            CreationTime = DateTime.Now
                                        });
                                        // Saved inside the semaphore so the next allocation for
                                        // this controller sees the number just taken.
                                        await db.SaveChangesAsync();
                                        // Marks the row so devices are told to reload.
                                        changed = true;
                                    }
                                }
                                finally
                                {
                                    _sem.Release();
                                }
                            }
                            // Persists the credential name set above when the loop saved nothing.
                            await db.SaveChangesAsync();
                            detail += $", CredId={credential.Id}";
                        }
                        else
                        {
                            // Reached when the group name was blank, since an unknown name falls
                            // back to the first group.
                            logResult = "WARNING";
                            detail += $", Credential group '{credGroupName}' not found";
                        }
                    }
                }

                // Notify devices to reload cardholder config
                if (changed)
                {
                    // Sent only when changed is set, by field edits on an existing cardholder or a
                    // new user number. PIN or date updates on an existing credential and a new
                    // cardholder without user numbers do not trigger it.
                    await CardHolderServiceClient.SendUserConfigRequestAsync(cardholder.Id);
                }

                // 5. Custom fields, excluding department-mapped fields
                var deptFieldIds = await db.CustomMaps
                    .Where(m => m.MapType == CustomMapType.DeptField && m.PrimaryId == cardholder.DepartmentId)
                    .Select(m => m.ItemId)
                    .ToListAsync();

                // Fields mapped to the cardholder's current department are left out. The rest are
                // written from this row's columns.
                var nonDeptFields = cfMap.Where(kvp => !deptFieldIds.Contains(kvp.Key)).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
                await WriteCustomFieldsAsync(db, cardholder.Id, nonDeptFields, cols);

                // Values come from the entity, so they reflect updates and, for unchanged
                // cardholders, the stored data rather than the CSV.
                _importedCardholderLog += $"{logResult},{action},{cardholder.FirstName},{cardholder.LastName},{cardholder.Email},{cardholder.EmployeeId},{detail}{Environment.NewLine}";
            }

            // The FileDto supplies the token under which the log bytes are cached.
            var dto = new FileDto("ImportedCardholderData.csv", "text/csv");
            // The accumulated log is stored as UTF-8 in the temporary file cache for later
            // download.
            _tempFileCacheManager.SetFile(dto.FileToken, Encoding.UTF8.GetBytes(_importedCardholderLog));

            // Carries the file token and the importing user so the finished log can be fetched. It
            // is sent once after all rows are processed.
            await NotificationServiceClient.NotifyReportCompleteAsync(new ReportNotificationMsg
            {
                TenantId = this._tenantId,
                UserId = this._userId,
                FileName = dto.FileName,
                FileType = dto.FileType,
                FileToken = dto.FileToken,
            });
        }

    }
}
