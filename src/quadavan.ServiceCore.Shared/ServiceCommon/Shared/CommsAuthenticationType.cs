namespace quadavan.ServiceCommon.Shared
{
	/// <summary>
	/// Comms Authentication Type Enumerator
	/// </summary>
	public enum CommsAuthenticationType
	{
		/// <summary>
		/// SecurityPassword is 0, so it is the default.
		/// </summary>
		SecurityPassword = 0,
		Authentication = 1
	}
}
