/*
 * Message data for importing devices under one controller, with optional region, site and tenant
 * ids. Each ImportDevice gives a type, address, name, optional parent address and a list of
 * control commands.
 */
using System.Collections.Generic;

namespace quadavan.ServiceCore.Shared;

public class ImportDevice
{
    public DeviceType Type { get; set; }
    public int Address { get; set; }
    public string? Name { get; set; }
    public int? ParentAddress { get; set; }
    public IList<ControlCommand>? ControlCommands { get; set; }
}

public class ImportDevicesMsg
{
    public int ControllerId { get; set; }
    public int? RegionId { get; set; }
    public int? SiteId { get; set; }
    public int? TenantId { get; set; }
    public IList<ImportDevice>? ImportDevices { get; set; }
}
