using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    /// <summary>Which stores of custom field data a request takes in (Sensei safe: the card holders' own values, Sensei trace: the traced ones).</summary>
    public class quadavanEntityBaseDto
    {
        public bool IncludeSenseiSafe { get; set; }

        public bool IncludeSenseiTrace { get; set; }
    }

    /// <summary>A custom field that a store keeps data for, with its label and the map type of its data.</summary>
    public class CustomFieldStoreDefinitionDto
    {
        public int CustomFieldId { get; set; }

        public string LabelName { get; set; }

        public CustomFieldDefinitionDto CustomFieldDefinition { get; set; }
    }

    public class CustomFieldDefinitionDto
    {
        public MappingType MapType { get; set; }
    }

    /// <summary>A custom field with its label (Name) and the custom map that gives it a fixed value and label, if any.</summary>
    public class CustomFieldMappedDto
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public CustomDataType CustomType { get; set; }

        public CustomMappedDto CustomMapped { get; set; }
    }

    public class CustomMappedDto
    {
        public string Text { get; set; }

        public string Label { get; set; }
    }
}
