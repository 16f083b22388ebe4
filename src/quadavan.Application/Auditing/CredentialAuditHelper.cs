/*
 * Builds the audit record of a credential edit and fills it with field changes.
 * InitCredentialAudit creates the record, and BeginChangeLog adds to it through the base
 * AddFieldAuditLog and AddDateTimeAuditLog. BeginChangeLog logs nothing unless InitCredentialAudit
 * has run first and created a record; it compares the stored credential with the submitted form
 * field by field.
 */
using System.Collections.Generic;
using Abp.Localization;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;

namespace quadavan.Auditing
{
    /// <summary>
    /// Audit of credential edits: the record is named after the credential and its cardholder, and
    /// BeginChangeLog logs the credential fields the form changes (before the form is copied on).
    /// </summary>
    public class CredentialAuditHelper : AuditHelper
    {
        public CredentialAuditHelper(ILocalizationManager localizationManager) : base(localizationManager)
        {
        }

        public void InitCredentialAudit(CreateOrEditCredentialDto input, WmsCredential credential, CardHolder cardholder, int operatorId, DbActionType actionType = DbActionType.Modified)
        {
            // The id comes from the form when there is one, else from the stored credential; when
            // the chosen source has no id, no record is made and BeginChangeLog later returns
            // early.
            int? id = input != null ? input.Id : credential?.Id;
            if (!id.HasValue)
            {
                return;
            }

            var credentialName = input != null ? input.Name : credential.Name;
            // With a cardholder, the name is first name, last name and credential name, trimmed so
            // that a missing part leaves no space at either end; the uid is built with 0 as the
            // controller and the id as the number.
            _umsAuditInfo = new UmsAuditInfo
            {
                OperatorId = operatorId,
                DeviceName = cardholder != null ? $"{cardholder.FirstName} {cardholder.LastName} {credentialName}".Trim() : credentialName,
                EventUid = UidHelper.BuildDeviceUid(DeviceType.Credential, 0, id.Value),
                RegionId = cardholder?.RegionId,
                TenantId = credential?.TenantId,
                DeviceType = DeviceType.Credential,
                DbActionType = actionType,
                ChangeLogs = new List<ChangeLog>()
            };
        }

        public void BeginChangeLog(CreateOrEditCredentialDto input, WmsCredential credential)
        {
            if (_umsAuditInfo == null || input == null || credential == null)
            {
                return;
            }

            // Null and empty names count as equal, so clearing a name that was never set logs
            // nothing.
            if ((input.Name ?? "") != (credential.Name ?? ""))
            {
                AddFieldAuditLog("Name", credential.Name ?? "", input.Name ?? "");
            }
            if (input.CredentialGroupId != credential.CredentialGroupId)
            {
                AddFieldAuditLog("CredentialGroupId", credential.CredentialGroupId.ToString(), input.CredentialGroupId.ToString());
            }
            if (input.CardHolderId != credential.CardHolderId)
            {
                AddFieldAuditLog("CardHolderId", credential.CardHolderId?.ToString() ?? "None", input.CardHolderId?.ToString() ?? "None");
            }
            if (input.SiteCode != credential.SiteCode)
            {
                AddFieldAuditLog("SiteCode", credential.SiteCode?.ToString() ?? "", input.SiteCode?.ToString() ?? "");
            }
            // The card number is compared only when the form carries one; the form holds a number
            // and the credential holds text, so they are compared as strings: 42 against "042"
            // counts as a change.
            if (input.CardNo.HasValue && input.CardNo.ToString() != credential.CardNumber)
            {
                AddFieldAuditLog("CardNumber", credential.CardNumber ?? "", input.CardNo.ToString());
            }
            if (input.Status != credential.Status)
            {
                AddFieldAuditLog("Status", credential.Status.ToString(), input.Status.ToString());
            }
            if (input.StartDate != credential.StartDate)
            {
                AddDateTimeAuditLog("StartDate", credential.StartDate, input.StartDate);
            }
            if (input.EndDate != credential.EndDate)
            {
                AddDateTimeAuditLog("EndDate", credential.EndDate, input.EndDate);
            }
        }
    }
}
