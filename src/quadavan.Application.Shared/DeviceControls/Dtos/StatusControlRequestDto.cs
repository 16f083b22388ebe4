/*
 * Request body naming a single device by its UID string.
 */
namespace quadavan.DeviceControls.Dtos
{
    public class StatusControlRequestDto
    {
        public string DeviceUid { get; set; }
    }
}
