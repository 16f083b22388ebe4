namespace quadavan.Entities
{
    public partial class WmsCredential
    {
        /// <summary>Whether the card's number may be typed in rather than read from the card.</summary>
        public bool isAllowedCustomCardNumber { get; set; }
    }
}
