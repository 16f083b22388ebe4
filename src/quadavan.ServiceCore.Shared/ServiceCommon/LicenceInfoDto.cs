/*
 * License state snapshot: site and installation ids, customer name, modification and expiry dates,
 * an optional SuspExpiry, trial, expired and invalid flags, edition, licence version and a module
 * list. It also records whether the comm and event services are running and holds a DiskSpace
 * byte.
 */
using System;
using System.Collections.Generic;

namespace quadavan.ServiceCommon {
    /// <summary>
    /// One licensed module: its type, name and a string value.
    /// </summary>
    public class LicenseModule {
        public ModuleType ModuleType { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class LicenceInfoDto {
        public string SiteId { get; set; }
        public string InstallationId { get; set; }
        public string CustomerName { get; set; }
        public DateTime LastModified { get; set; }
        public DateTime LicenseExpiry { get; set; }
        public DateTime? SuspExpiry { get; set; }
        public bool TrialLicense { get; set; }
        public IList<LicenseModule> Modules { get; set; }
        public EditionType Edition { get; set; }
        public bool LicenseExpired { get; set; }
        public string LicVer { get; set; }
        public bool LicenseInvalid { get; set; }
        public bool IsCommServiceRunning { get; set; }
        public bool IsEventServiceRunning { get; set; }
        public byte DiskSpace { get; set; }
    }
}
