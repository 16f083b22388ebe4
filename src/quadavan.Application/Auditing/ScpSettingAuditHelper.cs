/*
 * Records card-programmer setting changes for auditing. InitScpSettingAudit creates the audit
 * record from the DTO id and a display name. AddSeeingChangeLogs serializes the stored and
 * incoming settings to JSON with System.Text.Json and passes both to the base helper's DoJsonDiff,
 * with the stored JSON first and an empty field prefix.
 */
using System.Collections.Generic;
using System.Text.Json;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;

namespace quadavan.Auditing
{
    public class ScpSettingAuditHelper : AuditHelper
    {
        public ScpSettingAuditHelper()
        {

        }
        public void InitScpSettingAudit(CardProgrammerSettingsDto input, string scpName, int operatorId)
        {
            // input must be non-null, because its Id is read without a check.
            var EventUid = UidHelper.BuildDeviceUid(DeviceType.ScpSetting, 0, input.Id);
            _umsAuditInfo = new UmsAuditInfo()
            {
                OperatorId = operatorId,
                DeviceName = scpName,
                EventUid = EventUid,
                DeviceType = DeviceType.ScpSetting,
                DbActionType = DbActionType.Modified,
                ChangeLogs = new List<ChangeLog>()
            };
        }
        internal void AddSeeingChangeLogs(CardProgrammerSettingsDto input, ProgrammerSettings programmerSettings)
        {
            if (input is not null)
            {
                // The stored settings are serialized first and the incoming ones second, matching
                // the argument order of DoJsonDiff.
                var storedJson = JsonSerializer.Serialize(programmerSettings);
                var incomingJson = JsonSerializer.Serialize(input.ProgrammerSetting);
                DoJsonDiff(storedJson, incomingJson, "");
            }
        }
    }
}
