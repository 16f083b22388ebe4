namespace quadavan.ServiceCommon.Shared
{
	/// <summary>
	/// Encryption Type Enumerator
	/// </summary>
	public enum EncryptionType
	{
		/// <summary>
		/// None is 0, so a default value means no encryption.
		/// </summary>
		None=0,
		TwoFish=1,
		AES128=2,
		AES256=3
	}
}
