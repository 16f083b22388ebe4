/*
 * Builds the audit record for a department and appends change entries to it. One of the
 * InitDepartmentAudit overloads must run first to set the shared _umsAuditInfo. Every Add method
 * does nothing while that record is null. LabelsText turns a stored JSON list of labels into
 * comma-joined text, and CustomFieldAuditHelper uses it too.
 */
using System.Collections.Generic;
using System.Text.Json;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;

namespace quadavan.Auditing
{
    /// <summary>
    /// Audit of departments: name and notes edits, deletes, and the custom fields assigned to or
    /// removed from a department.
    /// </summary>
    public class DepartmentAuditHelper : AuditHelper
    {
        public DepartmentAuditHelper()
        {
        }

        /// <summary>
        /// A non-null input decides the id and the name; nothing is started without an id.
        /// </summary>
        public void InitDepartmentAudit(DepartmentEditDto input, Department department, int operatorId, DbActionType actionType = DbActionType.Modified)
        {
            int? id = input != null ? input.Id : department?.Id;
            if (id.HasValue)
            {
                // Each call replaces any earlier record. department.Name is read only when input
                // is null, and then the id came from department?.Id, so this path needs a non-null
                // department.
                _umsAuditInfo = new UmsAuditInfo
                {
                    OperatorId = operatorId,
                    DeviceName = input != null ? input.Name : department.Name,
                    EventUid = UidHelper.BuildDeviceUid(DeviceType.Department, 0, id.Value),
                    TenantId = department?.TenantId,
                    DeviceType = DeviceType.Department,
                    DbActionType = actionType,
                    ChangeLogs = new List<ChangeLog>()
                };
            }
        }

        /// <summary>
        /// The record of a department whose custom fields change.
        /// </summary>
        public void InitDepartmentAudit(Department department, int operatorId)
        {
            // A null input makes the department alone decide the id and the name. A null
            // department starts no record.
            InitDepartmentAudit(null, department, operatorId, DbActionType.Modified);
        }

        public void AddDepartmentNameChangeLog(DepartmentEditDto input, Department department)
        {
            // department is read without a null check. An unchanged name logs nothing.
            if (_umsAuditInfo != null && input != null && input.Name != department.Name)
            {
                _umsAuditInfo.ChangeLogs.Add(new ChangeLog { Field = "Name", Old = department.Name, New = input.Name });
            }
        }

        public void AddDepartmentNotesChangeLog(DepartmentEditDto input, Department department)
        {
            // Null and empty notes count as equal, so going from null to "" logs nothing. Both
            // sides are logged as "" in place of null.
            if (_umsAuditInfo != null && input != null && (input.Notes ?? "") != (department.Notes ?? ""))
            {
                _umsAuditInfo.ChangeLogs.Add(new ChangeLog { Field = "Notes", Old = department.Notes ?? "", New = input.Notes ?? "" });
            }
        }

        /// <summary>
        /// customField.ResourceLabels holds the field's labels already translated (a JSON list).
        /// </summary>
        public void AddCustomFieldsChangeLog(CustomField customField, bool added)
        {
            if (_umsAuditInfo == null || customField == null)
            {
                return;
            }

            // The field's stored JSON list becomes comma-joined text, for example
            // ["Badge","Phone"] becomes "Badge, Phone".
            var label = LabelsText(customField.ResourceLabels);
            _umsAuditInfo.ChangeLogs.Add(new ChangeLog
            {
                Field = "CustomField",
                Old = added ? "None" : label,
                New = added ? label : "None"
            });
        }

        internal static string LabelsText(string resourceLabels)
        {
            // Null or empty input gives "".
            if (string.IsNullOrEmpty(resourceLabels))
            {
                return "";
            }

            try
            {
                return string.Join(", ", JsonSerializer.Deserialize<List<string>>(resourceLabels));
            }
            catch (JsonException)
            {
                // Text that is not a JSON list of strings is returned as it stands, for example
                // plain Badge comes back unchanged.
                return resourceLabels;
            }
        }
    }
}
