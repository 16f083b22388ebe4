using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    public partial class CustomField
    {
        /// <summary>What the field is kept for, as a CustomDataType number (CustomDataType.CardHolder for card holder fields).</summary>
        public int ItemType { get; set; } = (int)CustomDataType.CardHolder;
    }
}
