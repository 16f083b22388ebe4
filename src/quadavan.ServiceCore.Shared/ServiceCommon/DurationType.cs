namespace quadavan.ServiceCommon
{
	/// <summary>
	/// Duration Type Enumerator
	/// </summary>
	public enum DurationType
	{
		/// <summary>
		/// CustomRange is 0, so an unset value means a custom range.
		/// </summary>
		CustomRange = 0,
		Hours = 1,
		Days = 2,
		Weeks = 3,
		Months = 4,
		Years = 5
	}
}
