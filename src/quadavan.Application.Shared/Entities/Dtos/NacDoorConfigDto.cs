/*
 * Adds an Address to the shared door and lift data types, and a Name for readers. The door
 * grouping adds its readers, and the lift grouping adds readers along with mapped floor inputs and
 * outputs.
 */
using quadavan.ServiceCore.Shared;
using System.Collections.Generic;

namespace quadavan.Entities.Dtos
{
    /// <summary>
    /// Doors and lifts use this one reader type.
    /// </summary>
    public class NacDoorLiftReaderDto: NacDoorLiftReaderData
    {
        public int Address { get; set; }
        public string Name { get; set; }
    }
    public class NacLiftMappedInputsDto : NacLiftFloorInputMappingData
    {
        public int Address { get; set; }
    }
    public class NacLiftMappedOutputsDto : NacLiftFloorOutputMappingData
    {
        public int Address { get; set; }
    }
    /// <summary>
    /// Doors carry only readers, with no input or output mappings.
    /// </summary>
    public class NacDoorCombinedDto : NacDoorGroupedData
    {
        public IList<NacDoorLiftReaderDto> Readers { get; set; }
    }
    public partial class NacLiftCombinedDto : NacLiftGroupedData
    {
        public IList<NacDoorLiftReaderDto> Readers { get; set; }
        /// <summary>
        /// Inputs and outputs are kept as separate lists, each entry with its own Address.
        /// </summary>
        public IList<NacLiftMappedInputsDto> MappedInputs { get; set; }
        public IList<NacLiftMappedOutputsDto> MappedOutputs { get; set; }
    }
}
