/*
 * One credential payload with a single bool choosing its operation.
 */
namespace quadavan.Entities.Dtos
{
    public class ModifyCredentialDto
    {
        public CreateOrEditCredentialDto CredentialDto { get; set; }
        public bool AddOrRemove { get; set; }
    }
}
