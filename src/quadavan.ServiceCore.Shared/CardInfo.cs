/*
 * Holds card data; CardOffset is added to CardNumber before range checks and encoding.
 */
namespace quadavan.ServiceCore.Shared;

public class CardInfo
{
    public int Technology { get; set; }

    public UInt64 SiteCode { get; set; }

    public UInt64 CardNumber { get; set; }

    public string? RawData { get; set; }

    public int CardOffset { get; set; }

    public int BitLength { get; set; }

    public int CredentialGroupId { get; set; }
}
