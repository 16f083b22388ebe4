/*
 * Groups what is needed to describe a flags or enum field: the submitted device DTO, a stored
 * Device, a DeviceConfig, the field name, a byte-keyed name map and the FieldType.
 */
using System.Collections.Generic;
using AutoMapper;
using quadavan.Entities;
using quadavan.Entities.Dtos;

namespace quadavan.Auditing;

public class FlagsEnumsDto
{
    public CreateOrEditDeviceDto Input { get; set; }
    public Device UmsDevice { get; set; }
    public DeviceConfig DeviceConfig { get; set; }
    public string FieldName { get; set; }
    public Dictionary<byte, string> FlagsEnums { get; set; }
    public FieldType FieldType { get; set; }
}
