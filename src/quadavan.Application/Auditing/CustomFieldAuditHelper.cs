/*
 * Builds the audit record for one custom field and fills its list of changes. InitCustomFieldAudit
 * must run first, because it sets the shared _umsAuditInfo from the base class. Each Add method
 * returns without logging while that record is null. Label lists are compared as comma-joined
 * text, and the stored JSON list is turned into that text by DepartmentAuditHelper.LabelsText.
 */
using System.Collections.Generic;
using Abp.Localization;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;

namespace quadavan.Auditing
{
    /// <summary>
    /// Audit of custom fields: label edits, and the departments the field is assigned to or
    /// removed from.
    /// </summary>
    public class CustomFieldAuditHelper : AuditHelper
    {
        public CustomFieldAuditHelper(ILocalizationManager localizationManager) : base(localizationManager)
        {
        }

        /// <summary>
        /// A non-null input decides the id; the record is named after the field's labels.
        /// </summary>
        public void InitCustomFieldAudit(CreateOrEditCustomFieldDto input, CustomField customField, int userId, DbActionType actionType = DbActionType.Modified)
        {
            // The input's Id wins even when it is null. So an input with no Id starts no record,
            // even if customField carries an id.
            int? id = input != null ? input.Id : customField?.Id;
            if (id.HasValue)
            {
                // Each call replaces any earlier record and drops its change logs. The name is the
                // input's labels joined with ", " (["Badge","Phone"] gives "Badge, Phone"), or the
                // stored labels when the input has none.
                _umsAuditInfo = new UmsAuditInfo
                {
                    OperatorId = userId,
                    DeviceName = input != null && input.ResourceLabelTexts != null
                        ? string.Join(", ", input.ResourceLabelTexts)
                        : DepartmentAuditHelper.LabelsText(customField?.ResourceLabels),
                    EventUid = UidHelper.BuildDeviceUid(DeviceType.CustomField, 0, id.Value),
                    TenantId = customField?.TenantId,
                    DeviceType = DeviceType.CustomField,
                    DbActionType = actionType,
                    ChangeLogs = new List<ChangeLog>()
                };
            }
        }

        /// <summary>
        /// storedCustomField.ResourceLabels holds the stored labels already translated (a JSON list).
        /// </summary>
        public void AddCustomFieldResourceLabelsChangeLog(CreateOrEditCustomFieldDto input, CustomField storedCustomField)
        {
            if (_umsAuditInfo == null || input?.ResourceLabelTexts == null || storedCustomField == null)
            {
                return;
            }

            var oldLabels = DepartmentAuditHelper.LabelsText(storedCustomField.ResourceLabels);
            var newLabels = string.Join(", ", input.ResourceLabelTexts);
            // Joined texts are compared, so the same labels in a new order count as a change. The
            // same labels in the same order log nothing.
            if (oldLabels != newLabels)
            {
                _umsAuditInfo.ChangeLogs.Add(new ChangeLog { Field = "ResourceLabels", Old = oldLabels, New = newLabels });
            }
        }

        public void AddDepartmentsChangeLog(Department department, bool added)
        {
            if (_umsAuditInfo == null || department == null)
            {
                return;
            }

            // With added true the entry reads None to the department name; with added false it
            // reads the name to None. Calling twice adds the entry twice.
            _umsAuditInfo.ChangeLogs.Add(new ChangeLog
            {
                Field = "Department",
                Old = added ? "None" : department.Name,
                New = added ? department.Name : "None"
            });
        }
    }
}
