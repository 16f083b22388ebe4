namespace quadavan.ServiceCommon
{
	/// <summary>
	/// Raw Event  Priority Enumerator
	/// </summary>
	public enum RawEventPriority:int
	{
		//priority index starts 0. 
		Obsolete_StatusChanged = 0,
		/// <summary>
		/// The Obsolete_ members keep 0 to 3 so that data stored with the earlier priority values
		/// can still be read.
		/// </summary>
		Obsolete_AlarmCOS = 1,
		Obsolete_ChangeOfState = 2,
		Obsolete_AuditLog = 3,
		//New priority index starts 10 to absolutely prevent confusion/clashes
		StatusChanged = 10,
		/// <summary>
		/// The gaps between values leave room to insert new priorities in between without
		/// renumbering.
		/// </summary>
		MultiStatusChanged = 15,
		AlarmCOS = 20,
		ChangeOfState = 30,
		PostEvent = 40,
		CardholderActivity=50,
		AuditLog = 60,
		/// <summary>
		/// EnrollingMarker is 99, above all real priorities.
		/// </summary>
		EnrollingMarker =99
    }
}
