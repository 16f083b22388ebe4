/*
 * Wraps one API-shaped history log entry for a view result.
 */
namespace quadavan.Entities.Dtos
{
    public class ApiGetHistoryLogForViewDto
    {
        public ApiHistoryLogDto HistoryLog { get; set; }
    }
}
