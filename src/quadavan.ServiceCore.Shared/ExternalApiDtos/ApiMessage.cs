/*
 * Wraps a body of any type together with the shared message header.
 */
namespace quadavan.ExternalApiDtos
{
	public class ApiMessage<TBody> : ApiMessageHeader
	{
		public TBody Body { get; set; }

		/// <summary>
		/// A message built this way stays Unknown until the caller sets MessageType.
		/// </summary>
		public ApiMessage()
		{
			MessageType = ApiMessageType.Unknown;
		}

		public ApiMessage(ApiMessageType apiMessageType)
		{
			MessageType = apiMessageType;
		}
	}
}
