/*
 * Numbers module kinds 1 to 6; no member is 0, so default(ModuleType) matches no named value.
 */
namespace quadavan.ServiceCommon
{
	/// <summary>
	/// Module Type Enumerator
	/// </summary>
	public enum ModuleType
	{
		ModController					= 1,
		ModOperator						= 2,
		ModAlarmManagement				= 3,
		ModExternalApiCardholder		= 4,
		ModExternalApiThirdParty		= 5,
		ModNetworkAccessController		= 6
	}
}
