/*
 * Extends each shared NAC data type with the Address it sits at. The RAS, DGP, alarm control level
 * and lift control level entries also get a Name. NacConfigCombinedDto extends the grouped NAC
 * data with one list of each of these entry types.
 */
using System.Collections.Generic;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    /// <summary>
    /// Input and output mappings carry only the added Address, with no Name.
    /// </summary>
    public class NacInputMappingDto : NacInputMappingData
    {
        public int Address { get; set; }
    }
    public class NacOutputMappingDto : NacOutputMappingData
    {
        public int Address { get; set; }
    }
    public class NacAssignedRasDto : NacAssignedRasData
    {
        public int Address { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// This derives from NacAssignedRasData rather than from a DGP data type, so it has every RAS
    /// field and adds DgpOptions on top.
    /// </summary>
    public class NacAssignedDgpDto : NacAssignedRasData
    {
        public int Address { get; set; }
        public string Name { get; set; }
        public DgpOptionsData DgpOptions { get; set; }
    }

    public class NacRegionDto: NacRegionData
    { 
        public int Address { get; set; }
    }

    public class NacAlarmControlLevelDto: NacAlarmControlLevelData
    {
        public int Address { get; set; }
        public string Name { get; set; }
    }
    public class NacLiftControlLevelDto: NacLiftControlLevelData
    {
        public int Address { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// Each list holds the address-bearing DTOs above, not the bare shared data types.
    /// </summary>
    public class NacConfigCombinedDto : NacGroupedData
    {
        public IList<NacInputMappingDto> NacInputMappings { get; set; }
        public IList<NacOutputMappingDto> NacOutputMappings { get; set; }
        public IList<NacAssignedRasDto> NacAssignedRases { get; set; }
        public IList<NacAssignedDgpDto> NacAssignedDgps { get; set; }
        public IList<NacRegionDto> NacRegions { get; set; }
        public IList<NacAlarmControlLevelDto> NacAlarmControlLevels { get; set; }
        public IList<NacLiftControlLevelDto> NacLiftControlLevels { get; set; }
    }
}
