/*
 * Holds a pair of ids, the first and the last.
 */
namespace quadavan.Entities.Dtos
{
    public class FirstLastDto
    {
        public int FirstId { get; set; }

        public int LastId { get; set; }
    }
}
