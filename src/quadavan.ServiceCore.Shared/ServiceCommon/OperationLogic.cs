using System.Text.Json.Serialization;

namespace quadavan.ServiceCommon
{
	/// <summary>
	/// Operation Logic enumerator
	/// </summary>
	[JsonConverter(typeof(JsonStringEnumConverter))]
	public enum OperationLogic
	{
		/// <summary>
		/// The JSON converter writes these as the strings "OR" and "AND", so renaming a member
		/// changes the wire format.
		/// </summary>
		OR,
		AND
	}
}
