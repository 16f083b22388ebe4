namespace quadavan.ServiceCommon
{
	/// <summary>
	/// Icon Type Enumerator
	/// </summary>
	public enum IconType
	{
		/// <summary>
		/// Custom is the last value. Formats before it name fixed image types.
		/// </summary>
		SVG = 0,
		PNG = 1,
		JPG = 2,
		BMP = 3,
		Custom = 4
	}
}
