using quadavan.Core.Shared.Enums;

namespace quadavan.Entities.Dtos
{
    /// <summary>
    /// The credential list filter (IWmsCredentialsAppService.GetAll): the common list filter and
    /// which credentials to show by assignment.
    /// </summary>
    public class GetWmsCredentialsInput : GetAllWmsCommonsInput
    {
        public CredentialAssignment Assignment { get; set; }
    }
}
