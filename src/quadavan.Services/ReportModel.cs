/*
 * Holds plain data shapes for the reports, with auto-properties and no behavior. IReportService
 * returns several of them, including CardholdersInUag, CardholderAccess, CardholderDeviceAccess,
 * CardholdersInMellalio, InactiveCardholder and AllCardholdersAccessReport, and the workers pass
 * such lists to their layouts. Nested lists express grouping: a controller holds MELLALIO or
 * device groups, which hold CardholderGroup rows. The record classes carry numeric ids instead of
 * names.
 */
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;
using System.Collections.Generic;

namespace quadavan.Services
{
    /// <summary>
    /// Pairs a UAG name with one cardholder name.
    /// </summary>
    public class UagAndCardholder
    {
        //uag, cardholder name
        public string UagName { get; set; }
        public string CardholderName { get; set; }

    }


    public class InactiveCardholder
    {
        //cardholder name, days inactive, expired
        public string CardholderName { get; set; }
        public int DaysInactive { get; set; }
        /// <summary>
        /// Held as text, not as a bool.
        /// </summary>
        public string Expired { get; set; }
    }


    /// <summary>
    /// One cardholder in one UAG, with a details row for each controller and MELLALIO.
    /// </summary>
    public class CardholderAccess
    {
        //cardholder name, uag name (Mellalio Name .. device name...)
        public string CardholderName { get; set; }
        public string UagName { get; set; }
        public List<CardholderDetails> CardholderDetails { get; set; }
    }

    public class CardholderDetails
    {
        public string ControllerName { get; set; }
        public string MellalioName { get; set; }
        /// <summary>
        /// A string, unlike the int UserNumber on CardholderAccessRecord.
        /// </summary>
        public string UserNumbers { get; set; }
    }
    /// <summary>
    /// Cardholders grouped under one MELLALIO.
    /// </summary>
    public class MellalioCardholders
    {
        public string MellalioName { get; set; }
        public List<CardholderGroup> Cardholders { get; set; }
    }

    /// <summary>
    /// Device counterpart of MellalioCardholders, reusing CardholderGroup for its rows.
    /// </summary>
    public class DeviceCardholders
    {
        public string DeviceName { get; set; }
        public List<CardholderGroup> Cardholders { get; set; }
    }
    /// <summary>
    /// Row shared by the MELLALIO and device groupings.
    /// </summary>
    public class CardholderGroup
    {
        public string CardholderName { get; set; }
        public string MellalioName { get; set; }
        public string TimezoneName { get; set; }

    }
    /// <summary>
    /// Raw access row that keeps numeric ids for controller, cardholder and MELLALIO map, not their
    /// names.
    /// </summary>
    public class CardholderAccessRecord
    {
        public string UagName { get; set; }
        public int ControllerId { get; set; }
        public string MellalioName { get; set; }
        public int UserNumber { get; set; }
        public int CardholderId { get; set; }
        public int MellalioMapId { get; set; }
        public MELLALIOMapType MELLALIOMapType { get; set; }
    }

    /// <summary>
    /// Extends an access record with device number, device type and an int timezone, whereas
    /// CardholderGroup holds a timezone name.
    /// </summary>
    public class CardholderDeviceAccessRecord : CardholderAccessRecord
    {
        public int DeviceNumber { get; set; }
        public DeviceType DevType { get; set; }
        public int Timezone { get; set; }
        
    }

    /// <summary>
    /// Adds the ConfigData string to the base access record's fields.
    /// </summary>
    public class CardholderDeviceAccessConfigData : CardholderAccessRecord
    {
        public string ConfigData { get; set; } 
    }

    /// <summary>
    /// Groups device-level cardholder lists under one controller.
    /// </summary>
    public class CardholderDeviceAccess
    {
        public string ControllerName { get; set; }
        public List<DeviceCardholders> DeviceCardholders { get; set; }
    }

    /// <summary>
    /// Lists the cardholders in one UAG, each wrapped in ReportCardholderName.
    /// </summary>
    public class CardholdersInUag
    {
        public string UagName { get; set; }
        public List<ReportCardholderName> CardholderNames { get; set; }
    }
    public class ReportCardholderName
    {
        public string CardholderName { get; set; }
        
    }

    /// <summary>
    /// Groups MELLALIO cardholder lists under one controller.
    /// </summary>
    public class CardholdersInMellalio
    {
        public string ControllerName { get; set; }
        public List<MellalioCardholders> MellalioCardholders { get; set; }
    }


    /// <summary>
    /// Describes one device column of the all-cardholders report; ControllerId and DeviceNumber
    /// keep the numeric identity alongside the display names.
    /// </summary>
    public class DeviceColumn
    {
        public string DeviceType { get; set; }
        public string ControllerName { get; set; }
        public string DeviceName { get; set; }
        public int ControllerId { get; set; }
        public int DeviceNumber { get; set; }
    }

    /// <summary>
    /// One row of the all-cardholders report; flags such as HasPin, HasCard and Active are strings,
    /// and DeviceAccess maps int keys to text.
    /// </summary>
    public class AllCardholdersAccess
    {
        public string Department { get; set; }
        public string CardholderName { get; set; }
        public string HasPin { get; set; }
        public string HasCard { get; set; }
        public string MellalioName { get; set; }
        public string ControllerName { get; set; }
        public string UserNumber { get; set; }
        public string Active { get; set; }
        public string TimezoneName { get; set; }
        public Dictionary<int, string> DeviceAccess { get; set; }
    }
    /// <summary>
    /// Returned whole by GetAllCardholdersAccessRecords, pairing the rows with the device column
    /// list.
    /// </summary>
    public class AllCardholdersAccessReport
    {
        public List<AllCardholdersAccess> Records { get; set; }
        public List<DeviceColumn> DeviceColumns { get; set; }
    }
}
