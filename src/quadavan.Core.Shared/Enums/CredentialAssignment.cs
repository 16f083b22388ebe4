namespace quadavan.Core.Shared.Enums
{
    /// <summary>
    /// Which credentials a credential list shows: all of them, or only those not assigned to a cardholder.
    /// </summary>
    public enum CredentialAssignment
    {
        All = 0,
        NotAssigned = 1
    }
}
