/*
 * Region access for a user: a full-access flag and a list of region ids, with the DTO adding the
 * user id.
 */
namespace quadavan.ServiceCore.Shared;

public class UserPermissionInfo
{
    public bool FullAccess { get; set; }
    public IList<int> RegionIds { get; set; }
}

public class UserPermissionDto : UserPermissionInfo
{
    public long UserId { get; set; }
}
