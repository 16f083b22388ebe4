/*
 * Carries an integer count and an all-selected flag together as one result.
 */
namespace quadavan.Entities
{
    public class UpdateSelectResult
    {
        public int Count { get; set; }
        public bool SelectedAll { get; set; }
    }
}
