/*
 * Change kinds numbered by position: Added 0 through Acknowledge 3.
 */
namespace quadavan.ServiceCommon
{
    public enum DbActionType
    {
        Added,

        Modified,

        Deleted,

        Acknowledge
    }
}
