/*
 * Converts between dotted raw card strings and a site code plus card number, driven by a
 * SupportFormat that gives each format bit a role letter (C card number, F site code, 1 fixed, P
 * parity) and a source bit position. The raw string is the bit count followed by data bytes, the
 * last field holding format bits 0 to 7. Decoding reads the C and F bits out of those bytes, then
 * re-encodes the result and keeps it only if the text matches exactly, so ranges, fixed bits and
 * parity are all checked by the encoder. Formats come from the data service as JSON or from the
 * embedded resource, where TranslateBitOrder runs first so entries line up with the codec's byte
 * and bit indexing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using System.Resources;
using System.Text.Json;
using System.Text.Json.Serialization;

using quadavan.ServiceCore.Resources;
using quadavan.ServiceCore.Api;

namespace quadavan.ServiceCore.Shared
{
    public class CardFormatHelper
    {
        /// <summary>
        /// One parity bit found while encoding: parIndex is its BitPosition entry, used only to
        /// order parity bits against the ParityBitMask list, and bitNum is the format bit it
        /// occupies.
        /// </summary>
        private class Parity
        {
            public int parIndex;
            public int bitNum;
        }

        /// <summary>
        /// Asks the data service which format matches the raw string and decodes with it; when the
        /// service returns nothing, the result is a blank CardInfo whose Technology of 0 marks no
        /// match.
        /// </summary>
        public static async Task<CardInfo> GetCardInfoAsync(string rawData)
        {
            CardInfo cardInfo = new CardInfo();
            cardInfo.Technology = 0;

            string resultmessage = await DataServiceClient.GetCardFormatSupport(rawData);
            if (!string.IsNullOrEmpty(resultmessage))
            {
                var supportFormat = JsonSerializer.Deserialize<SupportFormat>(resultmessage);
                cardInfo = CalcSitecodeCardNumber(rawData, supportFormat!);
            }
            return cardInfo;
        }

        public static CardInfo CalcSitecodeCardNumber(string rawData, SupportFormat supportFormat)
        {
            CardInfo cardinfo = new CardInfo();
            cardinfo.RawData = rawData;
            cardinfo.Technology = supportFormat.Technology;
            cardinfo.BitLength = supportFormat.Bits;

            string[] BitPattern = supportFormat.BitPattern.Split(',');
            string[] Bit = supportFormat.BitPosition.Split(',');

            int k, i;
            bool bitSetflag;
            bool IsSetResult = true;

            // Each of the Bits format bits needs a pattern and a position entry; with fewer,
            // nothing is decoded and site code and card number stay 0.
            if (BitPattern.Length < supportFormat.Bits || Bit.Length < supportFormat.Bits)
            {
                return cardinfo;
            }

            // uid[0] is the leading bit count and uid[1] holds format bits 0 to 7, so format bit i
            // sits at uid[i / 8 + 1], bit i % 8. For "26.0.0.0.1.2.3", uid is [26, 3, 2, 1, 0, 0,
            // 0] and format bit 9 is bit 1 of uid[2], which is 2, so it is set.
            byte[] uid = ConvertRawDataToArray(cardinfo.RawData);

            for (i = 0; i < supportFormat.Bits; i++)
            {
                // k is the bit of the card number or site code this format bit feeds; for fixed
                // and parity bits it is read but not used.
                k = Convert.ToInt32(Bit[i]);

                int byteIndex = i / 8;
                // A raw string with too few bytes for the format's bit count cannot fit it, so the
                // loop stops and the decode is marked failed.
                if (byteIndex + 1 < uid.Length)
                {
                    int bitOffset = i % 8;
                    bitSetflag = (Convert.ToUInt64(uid[byteIndex + 1]) & ((ulong)1 << bitOffset)) != 0;
                    // Only C and F bits carry data; fixed and parity bits are skipped here and
                    // checked by the re-encode below.
                    if (BitPattern[i] == "C")
                    {
                        if (bitSetflag)
                            cardinfo.CardNumber |= (ulong)1 << k;
                    }
                    else if (BitPattern[i] == "F")
                    {
                        if (bitSetflag)
                            cardinfo.SiteCode |= (ulong)1 << k;
                    }
                }
                else
                {
                    IsSetResult = false;
                    break;
                }
            }
            if (IsSetResult)
            {
                // Re-encoding must reproduce the input text exactly, which enforces the ranges,
                // fixed 1 bits, parity and the byte count; a field written with a leading zero,
                // such as "03", also fails. CardOffset is 0 on this new CardInfo, so no offset is
                // applied.
                IsSetResult = (CalcRawCardData(cardinfo, supportFormat) == rawData);
            }
            // On any failure Technology, site code and card number are all reset to 0 so callers
            // see no match.
            if (!IsSetResult)
            {
                cardinfo.Technology = 0;
                cardinfo.SiteCode = 0;
                cardinfo.CardNumber = 0;
            }

            return cardinfo;
        }

        /// <summary>
        /// Encodes a site code and card number into the dotted raw string, or returns an empty
        /// string when a value is out of range, the pattern and position lists differ in length or
        /// are short, or the parity masks don't match the parity bits.
        /// </summary>
        public static string CalcRawCardData(CardInfo card, SupportFormat supportFormat)
        {
            // CardOffset is added before the range check, so the stored card number plus offset is
            // what gets range-checked and encoded.
            ulong cardNumber = card.CardNumber + (ulong)card.CardOffset;

            string result = string.Empty;
            if (card.SiteCode >= supportFormat.SiteCodeMin && card.SiteCode <= supportFormat.SiteCodeMax &&
                cardNumber >= supportFormat.CardMin && cardNumber <= supportFormat.CardMax)
            {
                string[] BitPattern = supportFormat.BitPattern.Split(',');
                string[] Bit = supportFormat.BitPosition.Split(',');
                if (BitPattern.Length != Bit.Length || BitPattern.Length < supportFormat.Bits)
                {
                    return result;
                }

                int i = 0;
                int nBits = supportFormat.Bits;
                // Mirrors every set format bit, because parity is computed over format bit indexes
                // rather than the packed bytes.
                bool[] bitSetArray = new bool[nBits];
                List<byte> uid = new List<byte>();
                // Leading element holds the bit count; it is never printed, since the output
                // starts from supportFormat.Bits instead.
                uid.Add((byte)nBits);

                int byteIdx;
                // At least six data bytes are always emitted, more when the bit count needs them:
                // 26 bits need 4 bytes but get 6, 64 bits get 8, 65 bits get 9.
                int byteCnt = Math.Max(6, nBits / 8 + ((nBits % 8 == 0) ? 0 : 1));
                for (int nInd = 0; nInd < byteCnt; nInd++)
                {
                    uid.Add(0);
                }

                List<Parity> parityList = new List<Parity>();

                for (i = 0; i < nBits; i++)
                {
                    byteIdx = i / 8;
                    if (BitPattern[i] == "C")
                    {
                        if ((cardNumber & ((ulong)1 << Convert.ToInt32(Bit[i]))) != 0)
                        {
                            uid[byteIdx + 1] |= (byte)((byte)1 << i % 8);
                            bitSetArray[i] = true;
                        }
                    }
                    else if (BitPattern[i] == "F")
                    {
                        if ((card.SiteCode & ((ulong)1 << Convert.ToInt32(Bit[i]))) != 0)
                        {
                            uid[byteIdx + 1] |= (byte)((byte)1 << i % 8);
                            bitSetArray[i] = true;
                        }
                    }
                    else if (BitPattern[i] == "1")
                    {
                        // Fixed 1 bits are always set; any other role letter except P leaves its
                        // bit clear.
                        uid[byteIdx + 1] |= (byte)((byte)1 << i % 8);
                        bitSetArray[i] = true;
                    }
                    else if (BitPattern[i] == "P")
                    {
                        // Parity bits stay clear here and are filled in once all data bits are
                        // known.
                        Parity par = new Parity();
                        par.parIndex = Convert.ToInt32(Bit[i]);
                        par.bitNum = i;
                        parityList.Add(par);
                    }
                }

                if (parityList.Count > 0)
                {
                    // Sorting by position entry pairs the n-th parity bit with the n-th
                    // ParityBitMask entry, so the mask list must follow ascending position values.
                    parityList.Sort(delegate (Parity x, Parity y)
                    {
                        return x.parIndex - y.parIndex;
                    });
                    if (supportFormat.ParityBitMask.Count != parityList.Count)
                    {
                        return result;
                    }

                    // Parity bits are resolved in sorted order and each set one is written back
                    // into bitSetArray, so a later mask covering an earlier parity bit sees its
                    // final value.
                    for (int n = 0; n < parityList.Count; ++n)
                    {
                        Parity par = parityList[n];
                        byteIdx = par.bitNum / 8;
                        if (CalcParity(bitSetArray, supportFormat.ParityBitMask[n].Mask, supportFormat.ParityBitMask[n].Type == ParityType.Odd))
                        {
                            uid[byteIdx + 1] |= (byte)((byte)1 << par.bitNum % 8);
                            bitSetArray[par.bitNum] = true;
                        }
                    }
                }

                // Output is the bit count, then bytes from the highest index down to uid[1], the
                // reverse of ConvertRawDataToArray; uid [26, 3, 2, 1, 0, 0, 0] gives
                // "26.0.0.0.1.2.3".
                result = supportFormat.Bits.ToString();
                for (i = uid.Count - 1; i > 0; --i)
                {
                    result += string.Format(".{0}", uid[i]);
                }
            }

            return result;
        }

        /// <summary>
        /// Looks up the format by the card's Technology from the data service and encodes with it;
        /// empty string when the service returns nothing.
        /// </summary>
        public static async Task<string> CalcRawCardData(CardInfo card)
        {
            string rawCardData = string.Empty;

            string resultmessage = await DataServiceClient.GetCardFormatSupport(card.Technology);
            if (!string.IsNullOrEmpty(resultmessage))
            {
                var supportFormat = JsonSerializer.Deserialize<SupportFormat>(resultmessage);
                rawCardData = CalcRawCardData(card, supportFormat!);
            }
            return rawCardData;
        }

        /// <summary>
        /// Returns whether the parity bit should be set: the result starts true for odd and false
        /// for even, then flips once per set bit under a "1" mask entry. Odd parity with two
        /// covered bits set flips twice to true, giving three set bits; even parity ends false and
        /// the count stays two. Mask entries index format bits directly, so a mask must not have
        /// more entries than the format has bits.
        /// </summary>
        private static bool CalcParity(bool[] bitSetArray, string bitMask, bool oddCalculation)
        {
            bool result = oddCalculation;
            string[] masks = bitMask.Split(',');
            int len = masks.Length;
            for (int i = 0; i < len; ++i)
            {
                if (masks[i] == "1" /*Masked*/ && bitSetArray[i] /*Enabled*/)
                {
                    result = !result;
                }
            }
            return result;
        }

        /// <summary>
        /// Splits on dots, keeps the first field in place and reverses the rest, so index 1 holds
        /// the last field; "26.10.20" becomes [26, 20, 10].
        /// </summary>
        public static byte[] ConvertRawDataToArray(string rawData)
        {
            string[] bytesArr = rawData.Split('.');

            byte[] uid = new byte[bytesArr.Length];
            if (bytesArr.Length != 0)
            {
                uid[0] = (byte)Convert.ToInt32(bytesArr[0]);
                int i = bytesArr.Length - 1;
                int j = 1;
                while (i > 0)
                {
                    uid[j] = (byte)Convert.ToInt32(bytesArr[i]);
                    i--;
                    j++;
                }
            }
            return uid;
        }

        /// <summary>
        /// Reads the format list from the embedded resource string named cardformatdef; the enum
        /// converter lets ParityType be written as a string or an integer.
        /// </summary>
        public static IList<SupportFormat> LoadCardFormatResource()
        {
            ResourceManager res = new ResourceManager("quadavan.ServiceCore.Resources.Service", typeof(ResourceAccessor).Assembly);
            string json = ResourceAccessor.Instance.GetString("cardformatdef");

            var options = new JsonSerializerOptions();
            options.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, true));

            var allFormat = JsonSerializer.Deserialize<CardFormatJson>(json!, options);
            
            IList<SupportFormat> cardFormats = new List<SupportFormat>();


            foreach (var supportFormat in allFormat!.card_format.SupportFormats)
            {
                // Translation happens here in place; a second call on the same objects would
                // restore the resource order, since reversing each group twice changes nothing.
                TranslateBitOrder(supportFormat);
                // Display text becomes the CardTechnology name for the format id, overriding the
                // name read from JSON.
                supportFormat.ResourceText = $"{(CardTechnology)supportFormat.Technology}";
                cardFormats.Add(supportFormat);
            }
            return cardFormats;
        }

        /// <summary>
        /// Reorders the pattern, the positions and every parity mask the same way, so entry i of
        /// each still refers to the same format bit.
        /// </summary>
        public static void TranslateBitOrder(SupportFormat item)
        {
            item.BitPattern = ReverseBitOrder(item.BitPattern);
            item.BitPosition = ReverseBitOrder(item.BitPosition);

            foreach (var m in item.ParityBitMask)
            {
                m.Mask = ReverseBitOrder(m.Mask);
            }
        }

        /// <summary>
        /// Removes spaces, then reverses each run of eight comma-separated entries, including a
        /// shorter final run: "a,b,c,d,e,f,g,h,i,j" becomes "h,g,f,e,d,c,b,a,j,i". Entry 7 of each
        /// group in the input thus becomes bit 0 of that byte in the codec's indexing.
        /// </summary>
        private static string ReverseBitOrder(string input)
        {
            string[] bitarray = input.Replace(" ", "").Split(',');
            string output = string.Empty;
            string temp = string.Empty;
            int len = bitarray.Length;
            int j = 0;
            for (int i = 0; i < len; ++i)
            {
                if (temp.Length > 0)
                {
                    // Each new entry is prepended, so temp builds the current group in reverse.
                    temp = temp.Insert(0, ",");
                }
                temp = temp.Insert(0, bitarray[i]);
                if (j == 7)
                {
                    if (output.Length > 0)
                    {
                        output += ",";
                    }
                    output += temp;
                    j = 0;
                    temp = string.Empty;
                    continue;
                }
                else
                {
                    j++;
                }
            }
            // Flushes a final group of fewer than eight entries.
            if (!String.IsNullOrEmpty(temp))
            {
                if (output.Length > 0)
                {
                    output += ",";
                }
                output += temp;
            }

            return output;
        }

        /// <summary>
        /// Builds a format holding only the bit count, ranges and an empty parity list; pattern and
        /// position are not set here. Each max is the largest value that fits the given length: a
        /// site code length of 8 gives 255, 16 gives 65535.
        /// </summary>
        public static SupportFormat ConvertToSuportFormat(CustomFormatDto customFormat)
        {
            SupportFormat fmt = new SupportFormat
            {
                Bits = customFormat.BitLength,
                SiteCodeMin = 0,
                CardMin = 0,
                ParityBitMask = new List<ParityBitMask>()
            };

            // Lengths of 64 or more give ulong.MaxValue (64 through -1L cast to ulong); zero or
            // negative lengths give a max of 0.
            if (customFormat.SiteCodeLength > 64)
            {
                fmt.SiteCodeMax = ulong.MaxValue;
            }
            else if (customFormat.SiteCodeLength > 0)
            {
                fmt.SiteCodeMax = (ulong)(customFormat.SiteCodeLength == 64 ? -1L : ((1L << customFormat.SiteCodeLength) - 1));
            }
            else
            {
                fmt.SiteCodeMax = 0;
            }

            if (customFormat.CardLength > 64)
            {
                fmt.CardMax = ulong.MaxValue;
            }
            else if (customFormat.CardLength > 0)
            {
                fmt.CardMax = (ulong)(customFormat.CardLength == 64 ? -1L : ((1L << customFormat.CardLength) - 1));
            }
            else
            {
                fmt.CardMax = 0;
            }

            return fmt;
        }
    }

    // Model classes for deserialization
    public class SupportFormat
    {
        /// <summary>
        /// Maps snake_case JSON fields; BitPattern, BitPosition and each parity mask are
        /// comma-separated lists with one entry per format bit.
        /// </summary>
        [JsonPropertyName("id")]
        public int Technology { get; set; }

        [JsonPropertyName("name")]
        public string ResourceText { get; set; } = null!;

        [JsonPropertyName("number_bit")]
        public int Bits { get; set; }

        [JsonPropertyName("bit_pattern")]
        public string BitPattern { get; set; } = null!;

        [JsonPropertyName("bit_position")]
        public string BitPosition { get; set; } = null!;
        
        [JsonPropertyName("site_code_min")]
        public ulong SiteCodeMin { get; set; }

        [JsonPropertyName("site_code_max")]
        public ulong SiteCodeMax { get; set; }

        [JsonPropertyName("card_min")]
        public ulong CardMin { get; set; }

        [JsonPropertyName("card_max")]
        public ulong CardMax { get; set; }

        [JsonPropertyName("card_default")]
        public short CardDefault { get; set; }

        [JsonPropertyName("parity_bit_mask")]
        public IList<ParityBitMask> ParityBitMask { get; set; } = null!;
    }

    public class CardFormatSupport
    {
        [JsonPropertyName("version")]
        public string? Version { get; set; }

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
        /// Type Odd starts CalcParity at true, any other value at false; in Mask a "1" includes the
        /// format bit at that index.
        /// </summary>
        [JsonPropertyName("type")]
        public ParityType Type { get; set; }

        [JsonPropertyName("mask")]
        public string Mask { get; set; } = null!;
    }

    /// <summary>
    /// Technology 0 marks a raw string that matched no format or failed to decode; CardOffset is
    /// applied only when encoding.
    /// </summary>
    public class CardInfo
    {
        public int Technology { get; set; }
        public ulong SiteCode { get; set; }
        public ulong CardNumber { get; set; }
        public string RawData { get; set; } = null!;
        public int CardOffset { get; set; }
        public int BitLength { get; set; }
        public int CredentialGroupId { get; set; }
    }
}
