/*
 * Wraps one full HistoryLogDto, the non-API shape, for a view.
 */
namespace quadavan.Entities.Dtos
{
	public class GetHistoryLogForViewDto
    {
		public HistoryLogDto HistoryLog { get; set; }
    }
}
