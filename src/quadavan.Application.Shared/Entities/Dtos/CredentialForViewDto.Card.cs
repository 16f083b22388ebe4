/*
 * Adds lost, expired and custom-card-number flags to the credential view.
 */
namespace quadavan.Entities.Dtos
{
    public partial class CredentialForViewDto
    {
        public bool IsLost { get; set; }

        public bool IsExpired { get; set; }

        public bool isAllowedCustomCardNumber { get; set; }
    }
}
