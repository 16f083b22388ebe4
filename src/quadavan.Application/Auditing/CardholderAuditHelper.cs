/*
 * Builds audit records for cardholder edits, together with their credentials and user-defined
 * data, on top of the base AuditHelper. One of the InitCardHolderAudit overloads runs first and
 * sets _umsAuditInfo with the operator, display name, event UID and action type. BeginChangeLog
 * then compares the incoming edit with the stored entity: department and UAG changes are logged by
 * name, and the rest goes through DoJsonDiff over serialized snapshots. The credential and
 * custom-data methods feed DoJsonDiff the same way. BeginChangeLog also records whether the
 * department changed, and CompareUserDefinedData reads that flag later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore.Shared;

namespace quadavan.Auditing
{
   public class CardHolderAuditHelper : AuditHelper
    {
        /// <summary>
        /// Set by BeginChangeLog and read by CompareUserDefinedData, so BeginChangeLog must run
        /// first for the flag to mean anything; it stays false until then.
        /// </summary>
        private bool _departmentChanged = false;

        public CardHolderAuditHelper(Abp.Localization.ILocalizationManager localizationManager) : base(localizationManager)
        {
        }

        /// <summary>
        /// Gives "Last, First" when a first name is present, for example "Smith, Jane", and gives
        /// just the last name when the first name is null or whitespace.
        /// </summary>
        public static string BuildCardholderName(CardHolder cardHolder)
        {
            if (!string.IsNullOrWhiteSpace(cardHolder.FirstName))

                return $"{cardHolder.LastName}" + ", " + $"{cardHolder.FirstName}";
            else
                return $"{cardHolder.LastName}";
        }


        /// <summary>
        /// Uses the same "Last, First" rule as the entity overload, applied to the edit DTO.
        /// </summary>
        public static string BuildCardholderName(CardHolderEdit  cardHolderEdit)
        {
            if (!string.IsNullOrWhiteSpace(cardHolderEdit.FirstName))

                return $"{cardHolderEdit.LastName}" + ", " + $"{cardHolderEdit.FirstName}";
            else
                return $"{cardHolderEdit.LastName}";
        }

        /// <summary>
        /// Uses input's Id whenever input is non-null, even if that Id is null, and falls back to
        /// the entity only when input is null. When no id results, _umsAuditInfo is left untouched.
        /// Unlike the other overload, it fixes the action to Modified and leaves RegionId and
        /// TenantId unset.
        /// </summary>
        public void InitCardHolderAudit(ModifyCardHolderDto? input, CardHolder? cardHolder, int operatorId)
        {
            var id = input != null ? input.CardHolderDto.Id : cardHolder?.Id;

            if (id != null)
            {
                string? eventUid = UidHelper.BuildDeviceUid(quadavan.ServiceCore.Shared.DeviceType.Cardholder, 0, id.Value);

                // Prefer CardHolderEdit (has name) from API
                var editDto = input?.CardHolderDto;

                // This literal stays as the name only when neither a DTO nor an entity is
                // available.
                var deviceName = "CardHolder";
                if (editDto != null)
                    deviceName = BuildCardholderName(editDto);
                else if (cardHolder != null)
                    deviceName = BuildCardholderName(cardHolder);
             

                _umsAuditInfo = new UmsAuditInfo()
                {
                    OperatorId = operatorId,
                    DeviceName = deviceName,
                    EventUid = eventUid,
                    DeviceType = quadavan.ServiceCore.Shared.DeviceType.Cardholder,
                    DbActionType = quadavan.ServiceCore.Shared.DbActionType.Modified,
                    ChangeLogs = new List<ChangeLog>()
                };
            }
        }

        public void InitCardHolderAudit(CreateOrEditCardHolderDto input, 
            CardHolder? cardHolder, int operatorId, quadavan.ServiceCore.Shared.DbActionType dbActionType)
        {
            // Because of ?? this overload falls back to the entity's Id when the DTO's Id is null,
            // even though input exists.
            var id = input?.CardHolderDto.Id ?? cardHolder?.Id;

            if (id != null)
            {
                string? eventUid = UidHelper.BuildDeviceUid(quadavan.ServiceCore.Shared.DeviceType.Cardholder, 0, id.Value);

                // Prefer CardHolderEdit (has name) from API
                var editDto = input?.CardHolderDto;

                var deviceName = "CardHolder";
                if (editDto != null)
                    deviceName = BuildCardholderName(editDto); 
                else if (cardHolder != null)
                    deviceName = BuildCardholderName(cardHolder);

                _umsAuditInfo = new UmsAuditInfo()
                {
                    OperatorId = operatorId,
                    DeviceName = deviceName,
                    EventUid = eventUid,

                    RegionId = cardHolder?.RegionId,
                    TenantId = cardHolder?.TenantId,

                    DbActionType = dbActionType,
                    DeviceType = quadavan.ServiceCore.Shared.DeviceType.Cardholder,
                    ChangeLogs = new List<ChangeLog>()
                };
            }
        }

       

        /// <summary>
        /// Requires an earlier InitCardHolderAudit call that produced an id, because it reads
        /// _umsAuditInfo.ChangeLogs at the end. Nothing is diffed when AreEqual reports no
        /// difference, but the department flag is set either way.
        /// </summary>
        public void BeginChangeLog(CardHolderEdit input, CardHolder cardHolder)
        {
           
            _departmentChanged = !(input.DepartmentId == cardHolder.DepartmentId);

            // The snapshot uses the same CardHolderEdit shape as the input, so both serialize to
            // comparable JSON for DoJsonDiff.
            var old = Convert(cardHolder);
           
            if (!AreEqual(input, cardHolder))
            {
                if(input.DepartmentId != cardHolder.DepartmentId)
                {
                    // A null stored department is passed as 0, matching how Convert maps it.
                    CompareDepartmentName(cardHolder.DepartmentId ?? 0, input.DepartmentId);

                }
                if (input.UAGId != cardHolder.UAGId)
                {
                    CompareUagName(cardHolder.UAGId, input.UAGId);

                }
                if (input.WebPassword != cardHolder.WebPassword)
                {
                    // record that the password changed without its values
                    AddFieldAuditLog("WebPassword", "********", "********");
                }
                // All exclusions are registered before DoJsonDiff runs. Department and UAG names
                // are logged above, and the password is logged only as masked text.
                AddExcludeProp("WebPassword");
                // these will be handled separately
                AddExcludeProp("Base64Image");
                AddExcludeProp("UserDefinedDataDtos");
                AddExcludeProp("Notes");

                DoJsonDiff(JsonSerializer.Serialize(old), JsonSerializer.Serialize(input), ""); // add the new logs logs to change log

            }

            // Replaces ChangeLogs with a List copy of its current contents.
            _umsAuditInfo.ChangeLogs = _umsAuditInfo.ChangeLogs.ToList();
        }

        /// <summary>
        /// Logs the change by department name rather than Id. It then excludes DepartmentId so the
        /// raw Id is handled separately from the JSON diff.
        /// </summary>
        private void CompareDepartmentName(int oldId, int newId)
        {

            AddFieldAuditLog("Department", GetDepartmentName(oldId),
               GetDepartmentName(newId));
            AddExcludeProp("DepartmentId");
        }
        private void CompareUagName(int? oldId, int? newId)
        {
            // A null Id skips the database lookup, so removing or adding a UAG is logged against a
            // null name.
            string? oldName = oldId.HasValue ? GetUagName(oldId.Value) : null;
            string? newName = newId.HasValue ? GetUagName(newId.Value) : null;

            AddFieldAuditLog("UAG", oldName, newName);
            AddExcludeProp("UAGId");
        }

        /// <summary>
        /// Opens and disposes its own context on each call. Find returns null for an unknown Id,
        /// including 0, so the name is then null.
        /// </summary>
        private static string? GetDepartmentName(int id)
        {
            using var db = quadavan.Services.quadavanServiceDbContext.CreateDbContext();
            return db.Departments.Find(id)?.Name;
        }

        private static string? GetUagName(int id)
        {
            using var db = quadavan.Services.quadavanServiceDbContext.CreateDbContext();
            return db.UnifiedAccessGroups.Find(id)?.Name;
        }

        /// <summary>
        /// Only the fields that AreEqual also compares are copied. A null DepartmentId becomes 0.
        /// </summary>
        public static quadavan.Entities.Dtos.CardHolderEdit Convert(quadavan.Entities.CardHolder cardHolder)
        {
            return new quadavan.Entities.Dtos.CardHolderEdit()
            {
                Id = cardHolder.Id,
                LastName = cardHolder.LastName,
                FirstName = cardHolder.FirstName,
                Email = cardHolder.Email,
                DepartmentId = cardHolder.DepartmentId ?? 0,
                EmployeeId = cardHolder.EmployeeId,
                PersonType = cardHolder.PersonType,
                UAGId = cardHolder.UAGId,
                UAGLinked = cardHolder.UAGLinked,
                WebPassword = cardHolder.WebPassword,
            };
        }

        /// <summary>
        /// Field-by-field check with ordinal string equality. Only UAGLinked treats null as equal
        /// to false.
        /// </summary>
        public static bool AreEqual(CardHolderEdit u2, CardHolder u)
        {
            return
            u2.LastName == u.LastName &&
            u2.FirstName == u.FirstName &&
            u2.Email == u.Email &&
            u2.DepartmentId == u.DepartmentId &&
            u2.EmployeeId == u.EmployeeId &&
            u2.PersonType == u.PersonType &&
            u2.UAGId == u.UAGId &&    // compare null to null
            AreEqualBool(u2.UAGLinked, u.UAGLinked) && // compare null to false
            u2.WebPassword == u.WebPassword
            ;
        }

        /// <summary>
        /// Null is treated as false. (null, false) gives true, (null, null) gives true, (true,
        /// null) gives false, and two values compare directly.
        /// </summary>
        private static bool AreEqualBool(bool? a, bool? b)
        {
            if (!(a.HasValue && b.HasValue))
                if (a.HasValue)
                    return a == false;
                else
                    return b == null || b == false;
            else
                return a!.Value == b!.Value;
        }
        /// <summary>
        /// Skips when either side is null. Differences are passed to DoJsonDiff under the
        /// "Credential" prefix.
        /// </summary>
        internal void AddCredentialChangesLog(CreateOrEditCredentialDto? newValue, WmsCredential oldValue)
        {

            if (newValue != null && oldValue != null)
            {
                var old = ConvertCredential(oldValue);

                DoJsonDiff(JsonSerializer.Serialize(old), JsonSerializer.Serialize(newValue), "Credential"); // add the new logs logs to change log


            }
        }

        /// <summary>
        /// Copies the stored credential into the DTO shape and unpacks Flags and the card number,
        /// so it serializes like the incoming DTO.
        /// </summary>
        public static CreateOrEditCredentialDto ConvertCredential(WmsCredential oldValue)
        {
            var output = new CreateOrEditCredentialDto()
            {
                Id = oldValue.Id,
                CardHolderId = oldValue.CardHolderId,
                CredentialGroupId = oldValue.CredentialGroupId,
                Name = oldValue.Name,
                SiteCode = oldValue.SiteCode,
                RawData = oldValue.RawData,
                Status = oldValue.Status,
                StartDate = oldValue.StartDate,
                EndDate = oldValue.EndDate,

            };
            ConvertCredentialFlags(oldValue, output);
            return output;
        }


        public static void ConvertCredentialFlags(WmsCredential cred,CreateOrEditCredentialDto output)
        {
            // A null Flags value is treated as 0, so every flag reads false and UserCredType is 0.
            var flags = cred.Flags.HasValue ? cred.Flags.Value : 0;
            // The decrypted card number must parse as an unsigned integer. Otherwise CardNo
            // becomes null.
            var cardNo = ulong.TryParse(CryptoPrivate.DecryptCypherText(cred.CardNumber),out ulong val) ? val : (ulong?)null;

            // The low three bits give the credential type and each further mask gives one boolean.
            // For example, flags 0x23 gives UserCredType 3, Privileged true, and every other flag
            // false.
            output.UserCredType = (UserCredentialType)(flags & (0x1 | 0x2 | 0x4));
            output.Trace = (flags & 0x8) != 0;
            output.CardOnly = (flags & 0x10) != 0;
            output.Privileged = (flags & 0x20) != 0;
            output.LongAccess = (flags & 0x40) != 0;
            output.HSU = (flags & 0x80) != 0;
            output.Default = (flags & 0x10000) != 0;
            output.CardNo = cardNo;


        }

        /// <summary>
        /// Both sides are reduced to CustomDataForAudit, so dates compare as formatted strings
        /// rather than as DateTime values.
        /// </summary>
        internal void AddCustomDataChangeLogs(UserDefinedDataDto newValue, CustomMap oldValue)
        {
            if (newValue != null && oldValue != null)
            {
                DoJsonDiff(JsonSerializer.Serialize(ConvertCustomData(oldValue)),
                    JsonSerializer.Serialize(ConvertCustomData(newValue)), "");

            }
        }

        /// <summary>
        /// A null date becomes "". Otherwise the value is interpolated with the current culture and
        /// then normalized by ConvertToDate.
        /// </summary>
        private CustomDataForAudit ConvertCustomData(CustomMap value)
        {
            // change dates to string in format dd/MM/yyyy
            var output = new CustomDataForAudit()
            {
                Id = value.ItemId,
                Text = value.Text,
                Number = value.Number,
                DateTime1 = value.DateTime1 == null ? "" : ConvertToDate($"{value.DateTime1}"),
                DateTime2 = value.DateTime2 == null ? "" : ConvertToDate($"{value.DateTime2}")
            };
            return output;
        }

        private CustomDataForAudit ConvertCustomData(UserDefinedDataDto value)
        {
            var output = new CustomDataForAudit()
            {
                Id = value.Id,
                Text = value.Text,
                Number = value.Number,
                DateTime1 = value.DateTime1 == null ? "" : ConvertToDate($"{value.DateTime1}"),
                DateTime2 = value.DateTime2 == null ? "" : ConvertToDate($"{value.DateTime2}")
            };
            return output;
        }
        /// <summary>
        /// A 10-character string counts as an already formatted date and is returned unchanged.
        /// Longer text is parsed with the current culture and reformatted as dd/MM/yyyy, and text
        /// that does not parse is returned as is.
        /// </summary>
        public static string ConvertToDate(string dateTime)
        {
            if(dateTime.Length == 10) // already date no time
                return dateTime;

            if (DateTime.TryParse(dateTime, out DateTime convertedDate))
            {
                return convertedDate.ToString("dd/MM/yyyy", new System.Globalization.CultureInfo("en-AU"));

            }

            return dateTime;
        }

        /// <summary>
        /// Does nothing once BeginChangeLog has seen a department change. Otherwise both lists are
        /// converted to CustomDataForAudit, serialized, and reparsed as JArrays for the base
        /// CompareArrays; a null new list counts as empty.
        /// </summary>
        public void CompareUserDefinedData(string parentFieldName, List<CustomMap> existingData, IList<UserDefinedDataDto>? userDefinedDataDtos)
        {
            if (!_departmentChanged)
            {
                var existing = new List<CustomDataForAudit>();
                var updated = new List<CustomDataForAudit>();

                foreach (var item in existingData)
                {
                    existing.Add(ConvertCustomData(item));
                }
                foreach (var item in userDefinedDataDtos ?? Enumerable.Empty<UserDefinedDataDto>())
                {
                    updated.Add(ConvertCustomData(item));
                }
                var existingJson = JsonSerializer.Serialize(existing);
                var updatedJson = JsonSerializer.Serialize(updated);

                var existingArray = Newtonsoft.Json.Linq.JArray.Parse(existingJson);
                var updatedArray = Newtonsoft.Json.Linq.JArray.Parse(updatedJson);

                var removedList = new List<Tuple<string, string>>();
                var addedList = new List<Tuple<string, string>>();

                CompareArrays(parentFieldName, existingArray, updatedArray, removedList, addedList);
            }            
        }
    }
     /// <summary>
     /// A flat record with string dates, used so that stored and incoming custom data serialize to
     /// the same JSON shape.
     /// </summary>
     public class CustomDataForAudit()
    {
        public int Id { get; set; }

        public string? Text { get; set; }

        public int? Number { get; set; }

        public string? DateTime1 { get; set; }

        public string? DateTime2 { get; set; }
    }
}
