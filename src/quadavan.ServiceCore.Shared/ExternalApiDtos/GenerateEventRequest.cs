/*
 * Carries an event report; the constructor presets MessageType to ReportEvent, and the occurred
 * time and user number may stay null.
 */
namespace quadavan.ExternalApiDtos
{
	using System;

	public class GenerateEventRequest : ApiMessageHeader
	{
		public DateTime? OccurredTime { get; set; }
		public int EventCode { get; set; }
		public string DeviceUid { get; set; }
		public int? UserNumber { get; set; }
		public string OtherInfo { get; set; }

		public GenerateEventRequest()
		{
			MessageType = ApiMessageType.ReportEvent;
		}
	}
}
