/*
 * Stores the conditional access settings of one card holder. These are the alternative access
 * group, the condition, up to two destinations, the gateway, the unlock, trigger and default
 * settings, and an enabled flag. The four enums below give the settings' values.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;

namespace quadavan.Entities
{
    /// <summary>
    /// A card holder's conditional access: under a condition (e.g. out of the normal area) the card holder
    /// takes the alternative UAG instead of its own.
    /// </summary>
    [Table("UmsConditionalAccessZoneMap")]
    public class ConditionalAccessZoneMap : Entity
    {
        /// <summary>
        /// CardholderId is a plain id with no ForeignKey attribute or navigation property, so this
        /// mapping declares no link to CardHolder.
        /// </summary>
        public int CardholderId { get; set; }

        public int AlternativeUagId { get; set; }

        public ConditionalAccessCondition ConditionalAccessCondition { get; set; }

        public int DestinationDepartmentOrUAGId1 { get; set; }

        public string DestinationDepartmentOrUAGName1 { get; set; }

        public int DestinationDepartmentOrUAGId2 { get; set; }

        public string DestinationDepartmentOrUAGName2 { get; set; }

        public ConditionalAccessUnlockCondition UnlockIndex { get; set; }

        public int GatewayLocation { get; set; }

        public string GatewayLocationName { get; set; }

        public ConditionalAccessMovementTrigger MovementTrigger { get; set; }

        public ConditionalAccessDefaultStatus DefaultStatus { get; set; }

        public bool IsEnabled { get; set; }
    }

    /// <summary>
    /// Each of these enums has a single member, at value 0, so a new row's setting defaults to it.
    /// </summary>
    public enum ConditionalAccessCondition
    {
        OutOfNormalArea
    }

    public enum ConditionalAccessUnlockCondition
    {
        AlwaysRemainUnlocked
    }

    public enum ConditionalAccessMovementTrigger
    {
        NumberOfInvalidReads
    }

    public enum ConditionalAccessDefaultStatus
    {
        LeaveItAlone
    }
}
