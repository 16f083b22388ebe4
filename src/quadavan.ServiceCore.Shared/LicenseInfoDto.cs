/*
 * Data shapes describing a license. LicenceInfoDto carries site and installation ids, the
 * customer, expiry dates, trial, expired and invalid flags, the edition, a module list, service
 * running states and a disk-space byte. Each LicenseModule pairs a module type with a name and a
 * value.
 */
using System;
using System.Collections.Generic;

namespace quadavan.ServiceCore.Shared;

public class LicenseModule
{
    /// <summary>
    /// Id is a JSON-ignored integer view of this value, so only ModuleType is serialized.
    /// </summary>
    public ModuleType ModuleType { get; set; }

    /// <summary>
    /// Another name of ModuleType, as its number.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public int Id { get => (int)ModuleType; set => ModuleType = (ModuleType)value; }
    public string? Name { get; set; }
    public string? Value { get; set; }
}

public class LicenceInfoDto
{
    public string? SiteId { get; set; }
    public string? InstallationId { get; set; }
    public string? CustomerName { get; set; }
    public DateTime LastModified { get; set; }
    public DateTime LicenseExpiry { get; set; }
    public DateTime? SuspExpiry { get; set; }
    public bool TrialLicense { get; set; }
    public IList<LicenseModule>? Modules { get; set; }
    public EditionType Edition { get; set; }
    public bool LicenseExpired { get; set; }
    public string? LicVer { get; set; }
    public bool LicenseInvalid { get; set; }
    public bool IsCommServiceRunning { get; set; }
    public bool IsEventServiceRunning { get; set; }
    public byte DiskSpace { get; set; }
}
