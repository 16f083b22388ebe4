using System.Text.Json.Serialization;

namespace quadavan.ServiceCore.Shared;

/// <summary>
/// Represents all of the custom configured formats of RasData.
/// </summary>
public class SupportFormat
{
    [JsonPropertyName("id")]
    public int Technology { get; set; }
    [JsonPropertyName("name")]
    public string? ResourceText { get; set; }
    [JsonPropertyName("number_bit")]
    public int Bits { get; set; }
    [JsonPropertyName("bit_pattern")]
    public string BitPattern { get; set; } = null!; // ex: "F,C,P,C,F,F,F,F,P,C,C,C,C,C,C,C,C,F,F,F"
    [JsonPropertyName("bit_position")]
    public string BitPosition { get; set; } = null!; // ex: "0,16,0,12,11,10,9,8,0,7,6,5,4,3,2,1,0,7,6,5"
    [JsonPropertyName("site_code_min")]
    public ulong SiteCodeMin { get; set; }
    [JsonPropertyName("site_code_max")]
    public ulong SiteCodeMax { get; set; }
    [JsonPropertyName("card_min")]
    public ulong CardMin { get; set; }
    [JsonPropertyName("card_max")]
    public ulong CardMax { get; set; }
    [JsonPropertyName("card_default")]
    public Int16 CardDefault { get; set; }
    [JsonPropertyName("parity_bit_mask")]
    public IList<ParityBitMask> ParityBitMask { get; set; } = null!;
}
public class CardFormatSupport
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = null!;
    [JsonPropertyName("support_format")]
    public IList<SupportFormat> SupportFormats { get; set; } = null!;
}
public class CardFormatJson
{
    [JsonPropertyName("card_format")]
    public CardFormatSupport card_format { get; set; } = null!;
}

public class ParityBitMask
{
    /// <summary>
    /// Gets or sets the parity.
    /// </summary>
    /// <value>The type of the parity.</value>
    [JsonPropertyName("type")]
    public ParityType Type { get; set; }

    /// <summary>
    /// Gets or sets the Mask.
    /// </summary>
    /// <value>The parity mask.</value>
    [JsonPropertyName("mask")]
    public string Mask { get; set; } = null!;
}
