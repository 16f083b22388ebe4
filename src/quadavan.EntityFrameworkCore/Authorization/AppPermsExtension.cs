namespace quadavan.Authorization
{
    /// <summary>
    /// Permission names defined beside AppPermissions (const string fields); the seed grants them
    /// with the others to roles that have full access. None are defined yet.
    /// </summary>
    public static class AppPermsExtension
    {
    }
}
