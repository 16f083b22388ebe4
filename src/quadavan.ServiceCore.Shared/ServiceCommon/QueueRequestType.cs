namespace quadavan.ServiceCommon
{
	/// <summary>
	/// Queue Request Type enumerator
	/// </summary>
	public enum QueueRequestType : int
	{
		ControlActionRequest = 0,
		SendConfigRequest = 1,
		RetrieveConfigRequest = 2,
		RecallStatusRequest = 3,
		/// <summary>
		/// SendInProgressMarker is 101, well clear of the real request kinds 0 to 3, so it cannot
		/// be mistaken for one of them.
		/// </summary>
		SendInProgressMarker = 101
	}
}
