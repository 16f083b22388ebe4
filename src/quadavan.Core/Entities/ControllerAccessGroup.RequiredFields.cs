namespace quadavan.Entities
{
    public partial class ControllerAccessGroup
    {
        /// <summary>
        /// The custom field ids a card holder of this group must fill, joined by "_0_0_"; "_0_0_0_" anywhere
        /// means every card holder field that is no blob, and "0" none.
        /// </summary>
        public string RequiredUserDefinedInformation { get; set; } = "0";
    }
}
