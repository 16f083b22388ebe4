/*
 * Request that carries an API key; MessageType stays Unknown unless the caller sets it.
 */
namespace quadavan.ExternalApiDtos
{
	public class OpenConnectionRequest : ApiMessageHeader
	{
		public string ApiKey { get; set; }
	}
}
