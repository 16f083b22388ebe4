/*
 * Two query inputs extend the shared base, each adding one nullable id field.
 */
using quadavan.Entities.Dtos;

public class GetCredentialInput : GetAllWmsCommonsInput
{
    public int? CardholderId { get; set; }
}

public class GetCredentialInGroupInput : GetAllWmsCommonsInput
{
    public int? CredentialGroupId { get; set; }
}
