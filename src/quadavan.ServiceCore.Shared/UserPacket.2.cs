/*
 * One credential's data for a controller user: ids, UAG link, panel name, PIN and raw card data,
 * validity dates, user number, status, card and controller ids, access groups held in a long, and
 * names, email and web password. Nullable fields let an unset value be told apart from zero or
 * false. Status defaults to Normal.
 */
namespace quadavan.ServiceCore.Shared;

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
}
