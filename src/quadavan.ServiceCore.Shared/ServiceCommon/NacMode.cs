/*
 * Stores NAC modes as short values 0 to 7, with Unknown as the zero default.
 */
namespace quadavan.ServiceCommon
{
	/// <summary>
	/// NAC Mode enumerator
	/// </summary>
	public enum NacMode : short
	{
		Unknown = 0,
		Standard = 1,
		Extended_via_IP = 2,
		Direct = 3,
		Standard_8D = 4,
		Extended_8D_via_IP = 5,
		Standard_2D = 6,
		Extended_2D_via_IP = 7
	}
}
