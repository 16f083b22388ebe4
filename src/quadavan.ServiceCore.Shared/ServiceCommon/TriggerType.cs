using System.Text.Json.Serialization;

namespace quadavan.ServiceCommon
{
	/// <summary>
	/// Trigger Type Enumerator
	/// </summary>
	[JsonConverter(typeof(JsonStringEnumConverter))]
	public enum TriggerType
	{
		/// <summary>
		/// The JSON converter writes member names, so renaming a member changes the wire format.
		/// </summary>
		DeviceEvent,
		Time,
		OperatorEvent,
		RegionEvent
	}

	/// <summary>
	/// Feature type symbols
	/// </summary>
	public static class UmsFeatures
	{
		/// <summary>
		/// This is the feature name string and must match the stored feature key exactly.
		/// </summary>
		public const string MaxControllerLicensed = "Quadavan.MaxControllerLicensed";

	}
}
