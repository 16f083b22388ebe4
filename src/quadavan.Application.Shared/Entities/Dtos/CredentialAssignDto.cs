/*
 * Links a credential to a card holder; CardHolderId may be null.
 */
namespace quadavan.Entities.Dtos
{
    public class CredentialAssignDto
    {
        public int CredentialId { get; set; }

        public int? CardHolderId { get; set; }
    }
}
