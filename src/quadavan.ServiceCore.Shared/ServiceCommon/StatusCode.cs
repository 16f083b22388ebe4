namespace quadavan.ServiceCommon
{
	/// <summary>
	/// Status Code enumerator
	/// </summary>
	public enum StatusCode: int
	{
		/// <summary>
		/// Okay is 0, so a default value means success.
		/// </summary>
		Okay = 0,
		ObjectInuse = 1,
		RecordNotExist = 2,
		UnableToAssignToControllers = 3,

		LordaVoServiceOffline = 4,

		/// <summary>
		/// ControllerOffline is 101, placed apart from the service-side statuses 0 to 4.
		/// </summary>
		ControllerOffline =101
	}
}
