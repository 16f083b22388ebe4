/*
 * Lists entry directions: None, Ingress and Egress, stored as 0, 1 and 2.
 */
namespace quadavan.Services
{
    internal enum EntryType
    {
        None = 0,
        Ingress = 1,
        Egress = 2,
    }
}
