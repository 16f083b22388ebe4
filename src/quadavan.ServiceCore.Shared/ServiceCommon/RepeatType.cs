namespace quadavan.ServiceCommon
{
	/// <summary>
	/// Repeat Type enumerator
	/// </summary>
	public enum RepeatType
	{
		/// <summary>
		/// The first seven values are implicit (0 to 6). Value 7 has no member, and the last three
		/// are explicit at 8 to 10.
		/// </summary>
		Once,
		Daily,
		Weekly,
		Monthly,
		Weekdays,
		Weekends,
		Periodic,
		SpecificDaysOfMonth = 8,
		FirstDayOfMonth = 9,
		LastDayOfMonth = 10
	}
}
