/*
 * Permission scope for a user: a FullAccess flag and a list of region ids. AllSelected mirrors
 * FullAccess and is left out of System.Text.Json output.
 */
using System.Collections.Generic;

namespace quadavan.ServiceCore.Shared;

public class UserPermissionInfo
{
    public bool FullAccess { get; set; }
    public IList<int> RegionIds { get; set; }

    /// <summary>
    /// Another name of FullAccess.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool AllSelected { get => FullAccess; set => FullAccess = value; }
}

public class UserPermissionDto : UserPermissionInfo
{
    public long UserId { get; set; }
}
