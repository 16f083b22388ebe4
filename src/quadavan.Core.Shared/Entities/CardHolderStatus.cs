/*
 * The four states a card holder can be in; Active is value 0.
 */
namespace quadavan.Entities
{
    public enum CardHolderStatus
    {
        Active,
        NotYetActive,
        EndDate,
        SuspendAccess
    }
}
