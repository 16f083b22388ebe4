/*
 * Declares the enums for area arm and disarm commands, controller firmware models, and firmware
 * file status and release stage.
 */
using System.Security.Principal;
using Abp.Domain.Entities;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Net.Mail;
using System.Security.Cryptography.X509Certificates;
using quadavan.DeviceControls;
namespace quadavan.DeviceControls
{
    public class DeviceControlConsts
    {
        public DeviceControlConsts() { }
    }
    public enum AreaCommand
    {
        Arm, ArmStay, ForcedArm, Disarm,
    }


    public enum FirmwareType
    {
        /// <summary>
        /// TS1016 through TS6000 take the implicit values 1 to 13, so the explicit 14 on ASI
        /// continues the sequence without a gap or clash.
        /// </summary>
        Unknown = 0,
        TS1016,
        TS1016LE,
        TS1020,
        TS1001,
        TS1084,
        TS1053,
        TS1054,
        TS1066,
        TS1061,
        TS_CHPLUS,
        TS1016LE_PLUS,
        TS1067,
        TS6000,
        // Named by the callers (values chosen here).
        ASI = 14,
        DGP = 15,
        Dialler = 16,
        V10 = 17,
        // Other spellings of the members above, named by the callers.
        Unknow = Unknown,
    }
}
namespace quadavan.DeviceControls
{
    public enum FwStatusType
    {
        /// <summary>
        /// Because Good is 0, it is also the value an unset FwStatusType field holds.
        /// </summary>
        Good = 0,
        Faulty,
        Archived
    }
    public enum FwReleaseType
    {
        Released,
        Pre_Release,
        Beta
    }
}
