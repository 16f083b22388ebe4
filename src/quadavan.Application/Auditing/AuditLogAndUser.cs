/*
 * Carries an ABP AuditLog together with a User as one object.
 */
using Abp.Auditing;
using AutoMapper;
using quadavan.Authorization.Users;

namespace quadavan.Auditing;

public class AuditLogAndUser
{
    public AuditLog AuditLog { get; set; }
    public User User { get; set; }
}
