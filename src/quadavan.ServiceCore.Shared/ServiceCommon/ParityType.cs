namespace quadavan.ServiceCommon
{
	/// <summary>
	/// Parity Type Enumerator
	/// </summary>
	public enum ParityType : int
	{
		/// <summary>
		/// The values are implicit (0, 1 and 2), so inserting a member shifts every later value.
		/// </summary>
		None,
		Odd,
		Even
	}
}
