using System.Collections.Generic;

namespace quadavan.ServiceCore.Shared;

/// <summary>
/// RegionIds may be null; nothing here links it to FullAccess.
/// </summary>
public class UserPermissionInfo
{
    public bool FullAccess { get; set; }
    public IList<int> RegionIds { get; set; }
}

public class UserPermissionDto : UserPermissionInfo
{
    public long UserId { get; set; }
}
