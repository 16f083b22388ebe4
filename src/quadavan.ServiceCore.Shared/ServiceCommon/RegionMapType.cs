namespace quadavan.ServiceCommon
{
	/// <summary>
	/// Region Map Type enumerator
	/// </summary>
	public enum RegionMapType : int
	{
		/// <summary>
		/// SubRegion is 0, so a default value means a subregion link.
		/// </summary>
		SubRegion=0, 
		Permission = 1, 
		Device=2, 
		CardHolder=3,
		IngressDevice = 4,
		EgressDevice = 5
	}
}
