/*
 * Header fields inherited by each message class here: the message type and a sequence number.
 */
namespace quadavan.ExternalApiDtos
{
	public class ApiMessageHeader
	{
		public ApiMessageType MessageType { get; set; }
		public int SequenceNumber { get; set; }
	}
}
