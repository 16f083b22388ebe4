/*
 * Commands grouped into security actions, PM actions, on/off and level commands, SCP API card and
 * reader commands, and asset management. No values are explicit, so each number is the member's
 * position counting from None at 0, and inserting a member shifts all later ones. Most members
 * carry a DescriptionAttribute with display text, but that text is not unique. EnableReader shares
 * "Enable" with Enable, and DisableReader shares "Disable" with Disable, so look commands up by
 * member, not by text.
 */
using System;
using System.ComponentModel;

namespace quadavan.ServiceCommon
{
    public enum ControlCommand
    {
        /// <summary>
        /// None is 0, the default value of an unset ControlCommand field.
        /// </summary>
        [DescriptionAttribute("None")]
        None,

        #region SecAction

        [DescriptionAttribute("Arm Area")]
        ArmArea,

        [DescriptionAttribute("Force Arm")]
        ForcedArm,

        [DescriptionAttribute("Arm Stay")]
        ArmStay,

        [DescriptionAttribute("Disarm")]
        Disarm,

        [DescriptionAttribute("Open Door")]
        OpenDoor,

        [DescriptionAttribute("Open with Time")]
        OpenWithTime,

        [DescriptionAttribute("Unlock")]
        Unlock,

        [DescriptionAttribute("Lock")]
        Lock,

        [DescriptionAttribute("Enable")]
        Enable,

        [DescriptionAttribute("Disable")]
        Disable,

        /// <summary>
        /// Has the same display text as Enable, so the text alone cannot tell the two apart.
        /// </summary>
        [DescriptionAttribute("Enable")]
        EnableReader, //Now reader are able to be enabled or disabled individually

        [DescriptionAttribute("Disable")]
        DisableReader, //Now reader are able to be enabled or disabled individually

        [DescriptionAttribute("Update all device status")]
        UpdateAllDeviceStatus,

        [DescriptionAttribute("Reset")]
        Reset,

        [DescriptionAttribute("Acknowledge reset")]
        ResetAck,

        [DescriptionAttribute("Isolate")]
        Isolate,

        [DescriptionAttribute("Deisolate")]
        Deisolate,

        [DescriptionAttribute("Start battery test")]
        StartBatteryTest,

        [DescriptionAttribute("Cancel battery test")]
        CancelBatteryTest,

        [DescriptionAttribute("Upgrade firmware")]
        UpgradeFirmware,

        [DescriptionAttribute("Cancel firmware upgrade")]
        CancelFirmwareUpgrade,

        [DescriptionAttribute("Transfer to tenant")]
        TransferToTenant,

        [DescriptionAttribute("Start communication")]
        StartComms2,

        [DescriptionAttribute("Stop communication")]
        StopComms,

        [DescriptionAttribute("Update License")]
        UpdateLicense,

        //Card read actions

        [DescriptionAttribute("Blank card")]
        BlankCard,

        [DescriptionAttribute("Cancel operation")]
        CancelOperation,

        [DescriptionAttribute("Write card")]
        WriteUserCard,

        [DescriptionAttribute("Overwrite card")]
        OverwriteCard,

        [DescriptionAttribute("Update status")]
        UpdateStatus,

        #endregion SecActions

        #region PmAction

        [DescriptionAttribute("Activate")]
        Activate,

        [DescriptionAttribute("Deactivate")]
        Deactivate,

        [DescriptionAttribute("Send config")]
        SendConfig,

        /// <summary>
        /// Its display text reads "Retrieve logs", which differs from the member name.
        /// </summary>
        [DescriptionAttribute("Retrieve logs")]
        RetrieveConfig,

        #endregion PmAction

        [DescriptionAttribute("Turn on")]
        TurnOn,

        [DescriptionAttribute("Turn off")]
        TurnOff,

        /// <summary>
        /// Trigger, SetLevel, Secure and Access carry no DescriptionAttribute.
        /// </summary>
        Trigger,

        SetLevel,

        Secure,

        Access,

        //ScpAPI
        [DescriptionAttribute("Write reader configuration card")]
        WriteReaderConfigCard,

        /// <summary>
        /// Description and DescriptionAttribute name the same attribute class, because C# lets the
        /// Attribute suffix be dropped.
        /// </summary>
        [Description("Write default configuration card")]
        WriteDefaultConfigCard,

        [Description("Reset event buffer")]
        ResetEventBuffer,

        [Description("Enable remote reader")]
        EnableRemoteReader,

        [Description("Disable remote reader")]
        DisableRemoteReader,

        [Description("Reboot")]
        Reboot,

        [Description("Unlock User")]
        UnlockUser,

        [Description("Clear command queue")]
        ClearCommandQueue,

        [Description("Force logout")]
        ForceLogout,

        [DescriptionAttribute("Execute Report")]
        ExecuteReport,

        //Asset Management
        [Description("Convert")]
        Convert,

        [Description("Activate Service Mode")]
        ActivateServiceMode,

        [Description("Deactivate Service Mode")]
        DeactivateServiceMode,

        [Description("Reset Region")]
        ResetRegion,

        /// <summary>
        /// The last member, with value 55 and no description. The trailing comma after it is valid
        /// C#.
        /// </summary>
        ExecuteFavourite,
    }
}
