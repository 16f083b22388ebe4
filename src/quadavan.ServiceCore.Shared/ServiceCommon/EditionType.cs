namespace quadavan.ServiceCommon
{
	/// <summary>
	/// Edition Type Enumerator
	/// </summary>
	public enum EditionType
	{
		/// <summary>
		/// The editions are ordered by number from Lite to Advanced.
		/// </summary>
		EditionLite			= 0,
		EditionStandard		= 1,
		EditionAdvanced		= 2
	}
}
