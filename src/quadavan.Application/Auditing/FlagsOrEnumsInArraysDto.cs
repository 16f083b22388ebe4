/*
 * Carries one flags or enum field within JSON arrays: parent and field names, the ActParentToken
 * and XptParentToken tokens, a byte-keyed name map, a FieldType and the ParentKeys string pair.
 */
using System;
using System.Collections.Generic;
using AutoMapper;
using Newtonsoft.Json.Linq;

namespace quadavan.Auditing;

public class FlagsOrEnumsInArraysDto
{
    public string ParentFieldName { get; set; }
    public string FieldName { get; set; }
    public JToken ActParentToken { get; set; }
    public JToken XptParentToken { get; set; }
    public Dictionary<byte, string> FlagsEnums { get; set; }
    public FieldType FieldType { get; set; }

    public Tuple<string, string> ParentKeys { get; set; }
}
