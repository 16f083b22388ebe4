using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    /// <summary>
    /// Names of credential values stored as numbers in the credential tables.
    /// </summary>
    public static class Credential
    {
        /// <summary>
        /// CredentialGroup.Technology holds CardTechnology values.
        /// </summary>
        public enum CredentialTechnologyType
        {
            PINOnly = (int)CardTechnology.PinOnly
        }
    }
}
