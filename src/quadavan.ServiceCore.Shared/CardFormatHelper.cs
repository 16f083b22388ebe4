/*
 * Converts between card raw-data text and site code/card number pairs using per-format bit
 * layouts. The text is the bit count followed by the data bytes, most significant first, and both
 * directions work on an array where element k + 1 holds data byte k. Decoding collects the C and F
 * bits, then re-encodes with CalcRawCardData and keeps the result only on an exact text match, so
 * ranges, constant bits and parity bits are all checked by the encoder. Formats loaded from the
 * resource are reordered by TranslateBitOrder before use.
 */
using quadavan.ServiceCore.Api;
using System.Text.Json;
namespace quadavan.ServiceCore.Shared;
public class CardFormatHelper
{
    /// <summary>
    /// When the data service returns no format, the result only has Technology set to 0 and RawData
    /// is left unset.
    /// </summary>
    public static async Task<CardInfo> GetCardInfoAsync(string rawData)
    {
        var info = new CardInfo();
        info.Technology = 0;
        var formatData = await DataServiceClient.GetCardFormatSupport(rawData);
        if (!string.IsNullOrEmpty(formatData))
        {
            var format = JsonSerializer.Deserialize<SupportFormat>(formatData);
            info = CalcSitecodeCardNumber(rawData, format!);
        }
        return info;
    }
    /// <summary>
    /// Bit i is read from bit i % 8 of array element i / 8 + 1. Only C and F entries count, and
    /// their position field names the target bit: a set raw bit at a C entry with position 3 adds 8
    /// to CardNumber.
    /// </summary>
    public static CardInfo CalcSitecodeCardNumber(string rawData, SupportFormat supportFormat)
    {
        var info = new CardInfo();
        info.RawData = rawData;
        info.Technology = supportFormat.Technology;
        info.BitLength = supportFormat.Bits;
        var bitPatterns = supportFormat.BitPattern.Split(',');
        var bitPositions = supportFormat.BitPosition.Split(',');
        int bitPos;
        int bytePos;
        bool bitset;
        var limitBitCheckPassed = true;
        // If either list is shorter than Bits, the method returns before decoding and SiteCode and
        // CardNumber stay zero.
        if (bitPatterns.Length < supportFormat.Bits || bitPositions.Length < supportFormat.Bits)
        {
            return info;
        }
        var bitSetArray = ConvertRawDataToArray(info.RawData);
        for (int i = 0; i < supportFormat.Bits; ++i)
        {
            bitPos = Convert.ToInt32(bitPositions[i]);

            bytePos = i / 8;
            // Raw data with too few bytes for the bit count fails the check.
            if (bytePos + 1 < bitSetArray.Length)
            {
                var index = i % 8;
                bitset = (Convert.ToUInt64(bitSetArray[bytePos + 1]) & (1UL << index)) != 0;
                if (bitPatterns[i] == "C")
                {
                    if (bitset)
                    {
                        info.CardNumber |= 1UL << bitPos;
                    }
                }
                else if (bitPatterns[i] == "F")
                {
                    if (bitset)
                    {
                        info.SiteCode |= 1UL << bitPos;
                    }
                }
            }
            else
            {
                limitBitCheckPassed = false;
                break;
            }
        }
        // The whole-string comparison rejects any difference in parity, constant bits, range, list
        // length or byte count. It runs with CardOffset at zero, since this is a new CardInfo. On
        // failure RawData and BitLength stay set.
        if (limitBitCheckPassed)
        {
            var realRawData = CalcRawCardData(info, supportFormat);
            limitBitCheckPassed = realRawData == rawData;
        }

        if (!limitBitCheckPassed)
        {
            info.Technology = 0;
            info.SiteCode = 0;
            info.CardNumber = 0;
        }

        return info;
    }

    /// <summary>
    /// Returns an empty string in three cases: the site code or offset card number is out of range,
    /// the pattern, position and Bits counts differ, or the P entries and ParityBitMask differ in
    /// number.
    /// </summary>
    public static string CalcRawCardData(CardInfo card, SupportFormat supportFormat)
    {
        var cardNumber = card.CardNumber + (ulong)card.CardOffset;
        var rawCardData = string.Empty;
        if (card.SiteCode >= supportFormat.SiteCodeMin && card.SiteCode <= supportFormat.SiteCodeMax &&
            cardNumber >= supportFormat.CardMin && cardNumber <= supportFormat.CardMax)
        {
            var bitPatterns = supportFormat.BitPattern.Split(',');
            var bitPositions = supportFormat.BitPosition.Split(',');
            if (!(bitPatterns.Length == bitPositions.Length && bitPatterns.Length == supportFormat.Bits))
            {
                return rawCardData;
            }
            var bytePos = 0;
            var bitsCount = supportFormat.Bits;
            var bitSetArray = new bool[bitsCount];
            var list = new List<byte>();
            list.Add((byte)(bitsCount));
            // At least six data bytes are emitted: 26 bits need 4 bytes but get 6, while 64 bits
            // get 8.
            var dataLength = Math.Max(6, bitsCount / 8 + (bitsCount % 8 != 0 ? 1 : 0));
            for (int j = 0; j < dataLength; j++)
            {
                list.Add((byte)0);
            }
            var tempLightParity = new List<Parity>();
            for (int i = 0; i < bitsCount; ++i)
            {
                bytePos = i / 8;
                if (bitPatterns[i] == "C")
                {
                    if ((cardNumber & (1UL << Convert.ToInt32(bitPositions[i]))) != 0)
                    {
                        list[bytePos + 1] = (byte)(list[bytePos + 1] | (1 << (i % 8)));
                        bitSetArray[i] = true;
                    }
                }
                else if (bitPatterns[i] == "F")
                {
                    if ((card.SiteCode & (1UL << Convert.ToInt32(bitPositions[i]))) != 0)
                    {
                        list[bytePos + 1] = (byte)(list[bytePos + 1] | (1 << (i % 8)));
                        bitSetArray[i] = true;
                    }
                }
                else if (bitPatterns[i] == "1")
                {
                    // Set bit to constant 1
                    list[bytePos + 1] = (byte)(list[bytePos + 1] | (1 << (i % 8)));
                    bitSetArray[i] = true;
                }
                else if (bitPatterns[i] == "P")
                {
                    Parity item = new();
                    item.parIndex = Convert.ToInt32(bitPositions[i]);
                    item.bitNum = i;
                    tempLightParity.Add(item);
                }
            }

            if (tempLightParity.Count > 0)
            {
                // For P entries the position field is an order index, not a value bit. Parity bits
                // are set in ascending index order, and the i-th one uses ParityBitMask[i].
                tempLightParity.Sort(delegate (Parity x, Parity y)
                {
                    return x.parIndex - y.parIndex;
                });

                if (supportFormat.ParityBitMask.Count != tempLightParity.Count)
                {
                    return rawCardData;
                }

                for (int i = 0; i < tempLightParity.Count; ++i)
                {
                    Parity par = tempLightParity[i];
                    bytePos = par.bitNum / 8;
                    var isOdd = CalcParity(bitSetArray, supportFormat.ParityBitMask[i].Mask, supportFormat.ParityBitMask[i].Type == ParityType.Odd);

                    if (isOdd)
                    {
                        list[bytePos + 1] = (byte)(list[bytePos + 1] | (1 << (par.bitNum % 8)));
                        // Marking the parity bit lets a later mask count an earlier parity bit.
                        bitSetArray[par.bitNum] = true;
                    }
                }
            }

            rawCardData = supportFormat.Bits.ToString();
            // Element 0 is skipped and Bits is written in its place. For 26 bits, bytes 1, 2, 0,
            // 0, 0, 0 at indexes 1 to 6 give "26.0.0.0.0.2.1".
            for (int i = list.Count - 1; i > 0; --i)
            {
                rawCardData = rawCardData + string.Format(".{0}", list[i]);
            }
        }
        return rawCardData;
    }
    /// <summary>
    /// CalcRawCardData  according bit format
    /// </summary>
    public static async Task<string> CalcRawCardData(CardInfo card)
    {
        string rawCardData = string.Empty;
        // The format is looked up by Technology, and an empty string comes back when none is
        // found.
        var formatData = await DataServiceClient.GetCardFormatSupport(card.Technology);
        if (!string.IsNullOrEmpty(formatData))
        {
            var format = JsonSerializer.Deserialize<SupportFormat>(formatData);
            rawCardData = CalcRawCardData(card, format!);

        }

        return rawCardData;
    }

    /// <summary>
    /// Starts at true for odd parity or false for even, then flips once for each set bit where mask
    /// entry i is "1", entry i naming data bit i. A true result means the parity bit is set. Odd
    /// parity over three set bits flips to false, which leaves the parity bit clear and the total
    /// count odd.
    /// </summary>
    private static bool CalcParity(bool[] bitSetArray, string bitMask, bool oddCalculation)
    {
        bool parIndex = oddCalculation;
        string[] bits = bitMask.Split(',');
        for (int i = 0, length = bits.Length; i < length; i++)
        {
            if (bits[i] == "1" && bitSetArray[i])
            {
                parIndex = !parIndex;
            }
        }

        return parIndex;
    }
    /// <summary>
    /// The first field stays at index 0 and the rest are stored in reverse, so "26.0.0.0.0.2.1"
    /// becomes 26, 1, 2, 0, 0, 0, 0. Convert.ToInt32 throws on non-numeric fields.
    /// </summary>
    public static byte[] ConvertRawDataToArray(string rawData)
    {
        var costRawData = rawData.Split('.');
        var bitSetArray = new byte[costRawData.Length];
        if (costRawData.Length > 0)
        {
            bitSetArray[0] = (byte)Convert.ToInt32(costRawData[0]);
            var maxIndex = costRawData.Length - 1;
            var arrayIndex = 1;
            while (maxIndex > 0)
            {
                bitSetArray[arrayIndex] = (byte)Convert.ToInt32(costRawData[maxIndex]);
                --maxIndex; ++arrayIndex;
            }
        }

        return bitSetArray;
    }

    public static IList<SupportFormat> LoadCardFormatResource()
    {
        // The converter accepts camel-case names and integers for enum values.
        var cardFormats = ResourceAccessor.Instance.GetString("cardformatdef");
        var opt = new JsonSerializerOptions();
        opt.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter(JsonNamingPolicy.CamelCase, true));
        var formats = JsonSerializer.Deserialize<CardFormatJson>(cardFormats!, opt);
        IList<SupportFormat> sortfList = new List<SupportFormat>();
        foreach (var item in formats!.card_format.SupportFormats)
        {
            // The reordering undoes itself, so translating a format a second time would restore
            // its original order.
            TranslateBitOrder(item);
            item.ResourceText = $"{(CardTechnology)item.Technology}";
            sortfList.Add(item);
        }
        return sortfList;
    }
    /// <summary>
    /// All three are reordered the same way so that entry i names the same bit in each; the item is
    /// changed in place.
    /// </summary>
    public static void TranslateBitOrder(SupportFormat item)
    {
        item.BitPattern = ReverseBitOrder(item.BitPattern);
        item.BitPosition = ReverseBitOrder(item.BitPosition);
        foreach (var mask in item.ParityBitMask)
        {
            mask.Mask = ReverseBitOrder(mask.Mask);
        }
    }
    /// <summary>
    /// Removes spaces and reverses the entries within each run of eight while keeping the runs in
    /// order, so "a,b,c,d,e,f,g,h,i,j" becomes "h,g,f,e,d,c,b,a,j,i".
    /// </summary>
    private static string ReverseBitOrder(string input)
    {
        var pattern = input.Replace(" ", "").Split(',');
        string resultPattern = string.Empty;
        string tempResultPattern = string.Empty;
        int index = 0, count = 0;
        for (; index < pattern.Length;)
        {
            if (tempResultPattern.Length > 0)
            {
                tempResultPattern = tempResultPattern.Insert(0, ",");
            }
            tempResultPattern = tempResultPattern.Insert(0, pattern[index]);
            if (count == 7)
            {
                if (resultPattern.Length > 0)
                {
                    resultPattern += ",";
                }
                resultPattern += tempResultPattern;
                count = 0;
                tempResultPattern = string.Empty;
            }
            else
            {
                count++;
            }

            index++;
        }
        if (!string.IsNullOrEmpty(tempResultPattern))
        {
            if (resultPattern.Length > 0)
            {
                resultPattern += ",";
            }
            resultPattern += tempResultPattern;
        }
        return resultPattern;
    }

    /// <summary>
    /// Each maximum is 2^length - 1, so a length of 8 gives 255 and a length of zero or less gives
    /// 0. BitPattern and BitPosition are not assigned here.
    /// </summary>
    public static SupportFormat ConvertToSuportFormat(CustomFormatDto customFormat)
    {
        var custFormat = new SupportFormat
        {
            Bits = customFormat.BitLength,
            SiteCodeMin = 0,
            CardMin = 0,
            ParityBitMask = new List<ParityBitMask>()
        };

        if (customFormat.SiteCodeLength > 64)
        {
            custFormat.SiteCodeMax = UInt64.MaxValue;
        }
        else if(customFormat.SiteCodeLength > 0)
        {
            // A length of 64 is handled apart because a ulong shift by 64 shifts by 0, which would
            // make the formula give 0.
            custFormat.SiteCodeMax = customFormat.SiteCodeLength == 64 ? UInt64.MaxValue : ((1UL << customFormat.SiteCodeLength) - 1);
        }else
        {
            custFormat.SiteCodeMax = 0;
        }

        if (customFormat.CardLength > 64)
        {
            custFormat.CardMax = UInt64.MaxValue;
        }
        else if(customFormat.CardLength > 0)
        {
            custFormat.CardMax = customFormat.CardLength == 64 ? UInt64.MaxValue : ((1UL << customFormat.CardLength) - 1);
        }else
        {
            custFormat.CardMax = 0;
        }

        return custFormat;
    }

    /// <summary>
    /// Holds the order index and the bit index of one P entry so the parity bits can be sorted and
    /// then set.
    /// </summary>
    private class Parity
    {
        public int parIndex;
        public int bitNum;
    }
}
