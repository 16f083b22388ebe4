namespace quadavan.Entities.Dtos
{
    /// <summary>
    /// CopyEntityId is a non-nullable int, so an omitted value arrives as 0.
    /// </summary>
    public class CreateOrEditCardHolderDto
    {
        /// <summary>
        /// If specified, first an "Add" will occur, then an "Update" if successful. The DTO 
        /// can reflect required changes. Note that the CardHolderDto "Id" property must be
        /// set to "null" for this operation.
        /// </summary>
        public int CopyEntityId { get; set; }

        public CardHolderEdit CardHolderDto { get; set; }
    }
}
