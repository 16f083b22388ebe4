/*
 * Kind of database change recorded, for example in UmsAuditInfo.DbActionType; an unset value reads
 * as Added (0).
 */
namespace quadavan.ServiceCore.Shared;

public enum DbActionType
{
    Added,
    Modified,
    Deleted,
    Acknowledge
}
