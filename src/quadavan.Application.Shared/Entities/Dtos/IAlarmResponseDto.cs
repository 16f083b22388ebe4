/*
 * Contract for an alarm response DTO, which carries only its text.
 */
namespace quadavan.Entities.Dtos
{
    public interface IAlarmResponseDto
    {
        public string Text { get; set; }
    }
}
