namespace quadavan.ServiceCommon
{
	/// <summary>
	/// User Crendential Type Enumerator
	/// </summary>
	public enum UserCredentialType
	{
        /// <summary>
        /// The first three values are implicit (0 to 2). Visitor is set to 4, and 3 has no member.
        /// </summary>
        Normal,
        DualCustody,
        Guard,
        Visitor = 4
	}
}
