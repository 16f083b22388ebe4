namespace quadavan.ExternalApiDtos
{
	public enum ApiMessageType
	{
		/// <summary>
		/// First member, so it is the default (0) for any header never given a type.
		/// </summary>
		Unknown,
		OpenConnection,
		Acknowledge,
		Control,
		Config,
		ReportEvent,
		// Named by the callers (values chosen here).
		Action = 6,
		Event = 7,
		Response = 8,
	}
}
