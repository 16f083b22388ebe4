/*
 * Carries a controller id with a user number and raw card data.
 */
namespace quadavan.Entities.Dtos
{
    public class FindControllerUserInput
    {
        public int ControllerId { get; set; }

        public int UserNumber { get; set; }

        public string RawCardData { get; set; }
    }
}
