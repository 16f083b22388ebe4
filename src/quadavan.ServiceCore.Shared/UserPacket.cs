using System;

namespace quadavan.ServiceCore.Shared;

/// <summary>
/// Lengths are not checked here. ServiceCoreConsts sets 16 for PanelUserName, 100 for Email and 30
/// for WebPassword.
/// </summary>
public class UserPacket
{
    public int Id { get; set; }
    public int? UAGId { get; set; }
    public bool? UAGLinked { get; set; }
    public string PanelUserName { get; set; }
    public int? Flags { get; set; }
    public string PinCode { get; set; }
    public string RawData { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public int? UserNo { get; set; }
    public CredentialStatus Status { get; set; }
    public int CardId { get; set; }
    public long? PanelAccessGroups { get; set; }
    public int ControllerId { get; set; }
    public int CredentialGroupId { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string CardName { get; set; }
    public string Email { get; set; }
    public string WebPassword { get; set; }

    /// <summary>
    /// Codes of the privilege templates that give the user its access groups when the packet
    /// carries none (SendUserConfig.GetAccessGroups), with the tenant and creator whose templates count.
    /// </summary>
    public List<string> PrivilegeTemplates { get; set; } = new();
    public int? TenantId { get; set; }
    public long? CreatorUserId { get; set; }

    /// <summary>
    /// Nonzero when the credential also makes a user on a UHF credential device (SendCredentialConfig).
    /// </summary>
    public int Privileges { get; set; }
}
