namespace quadavan.Entities.Dtos
{
    public partial class CardHolderForViewDto
    {
        /// <summary>The value of the card holder's PIN custom field (WmsCardHoldersAppService.GetCardholderListAsync).</summary>
        public string CustomPIN { get; set; }
    }
}
