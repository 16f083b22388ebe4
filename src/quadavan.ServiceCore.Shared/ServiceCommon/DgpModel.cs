/*
 * Maps DGP hardware models to fixed int codes; the codes jump from 9 to 14, so they are not
 * contiguous.
 */
namespace quadavan.ServiceCommon
{
	/// <summary>
	/// Dgp Model enumerator
	/// </summary>
	public enum DgpModel :int
	{
		TS0820_StandardDgp = 0,
		TS0867_V84DC = 1,
		TS0869_V84LC = 2,
		TS1020_Ch10Dgp = 3,
		TS0866_V8Cutdown4DC = 4,
		TS0825_InovonicsWireless = 5,
		TS0825E_InovonicsEchoStream = 6,
		TS1066_NAC = 7,
		TS1061_DualWiegand = 8,
		TS1060_8Input2Relay = 9,
		TS1067_NAC = 14,
		TS1066_NAC4Door = 15,
		TS1066_NAC2Door = 16,
		TS1067_NAC4Door = 17,
		TS1067_NAC2Door = 18,
		/// <summary>
		/// Equals ushort.MaxValue (65535).
		/// </summary>
		NoneProgrammed = 65535
	}
}
