namespace quadavan.ServiceCommon
{
	/// <summary>
	/// Panel Model Enumerator
	/// </summary>
	public enum PanelModel : int
	{
		/// <summary>
		/// The numbers are not contiguous and must match the model codes exchanged with
		/// controllers.
		/// </summary>
		Unknown = 0,
		V8 = 10,
		C10 = 16,
		LE = 17,		
		NAC_1066 = 18,
		ChPlus = 19,
		NAC_1067 = 20,
		LEPlus = 21,
		Discovery = 22
	}
}
