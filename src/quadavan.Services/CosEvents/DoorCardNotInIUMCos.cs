/*
 * Handles card-not-in-IUM events. The parent number at byte 18 sets the door type and feeds the
 * shared parse, and the reader step labels the reader for the split-reader code. A dotted raw card
 * string is then written to OtherInfo and matched against stored credentials to attach a
 * cardholder id or card name. The string must be built before the lookup, which reads it back from
 * OtherInfo.
 */
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore.Interfaces;
using quadavan.ServiceCore.Shared;
using Microsoft.EntityFrameworkCore;
using quadavan.ServiceCore.Messages;
using quadavan.Entities;

namespace quadavan.Services.CosEvents;

[Event(CosType.DoorCardNotInIUMSimple, EventCode.DoorCardNotInIUMSimple)]
internal partial class DoorCardNotInIUMCos : DoorCos
{
    public DoorCardNotInIUMCos(EventCode eventCode) : base(eventCode)
    {
    }

    /// <summary>
    /// Acts only for the split-reader event code. Byte 13 holds the reader in its low four bits and
    /// the direction in bit 7. On ARX or ARXi, 0x83 gives the reader 3 label plus " IN", and 0x03
    /// gives it plus " OUT"; other door types show "Reader 3". Reader 0 leaves ReaderInfo unset.
    /// </summary>
    protected override void AddReaderInfo(int controllerId, int parentNumber, byte[] cosPacket)
    {
        string readerDesc = string.Empty;
        if (_eventCode == EventCode.DoorCardNotInIUMSplitReader) // use alternate function to deal split reader/direction field
        {
            byte readerNo = TcUtility.GetByte(cosPacket, 13);
            int actualReader = readerNo & 0x0F;
            if (actualReader > 0)
            {
                if (_deviceType == DeviceType.ARX || _deviceType == DeviceType.ARXi)
                {
                    string uid = UidHelper.BuildDeviceUid(DeviceType.Mifare1XMarReader, controllerId, parentNumber, actualReader);
                    CachedInfo cachedData = CachedManager.Instance.GetDeviceInfo(uid);
                    readerDesc = GetDeviceLabelForCos(controllerId, cachedData.Name, DeviceType.Mifare1XMarReader, actualReader);
                    readerDesc += (readerNo & 0x80) == 0 ? " OUT" : " IN";
                }
                else
                {
                    readerDesc = $"Reader {actualReader}";
                }
                _eventCosInfo.EventInfoData.ReaderInfo = readerDesc;
            }
        }
    }

    public override async Task<EventCosInfo> ParseCosInfoAsync(int controllerId, byte[] cosPacket)
    {
        int parentNumber = TcUtility.GetByte(cosPacket, 18);
        SetDoorType(controllerId, parentNumber);

        ParseCosInfo(controllerId, parentNumber, cosPacket);
        AddReaderInfo(controllerId, parentNumber, cosPacket);
        AddCardInfo(cosPacket);

        // Check if card exists in WmsCredential database with CardHolderId > 0
        string rawCardData = _eventCosInfo.EventInfoData.OtherInfo;
        await CheckAndAddCardholderInfo(rawCardData);

        return _eventCosInfo;
    }

    private void AddCardInfo(byte[] cosPacket)
    {
        byte byte3 = TcUtility.GetByte(cosPacket, 17);
        byte byte2 = TcUtility.GetByte(cosPacket, 16);
        byte byte1 = TcUtility.GetByte(cosPacket, 15);
        byte byte0 = TcUtility.GetByte(cosPacket, 14);
        byte byte5 = TcUtility.GetByte(cosPacket, 13);
        byte byte4 = TcUtility.GetByte(cosPacket, 12);

        // Extract bytes [7,8,9,10] and convert to integer (little endian)

        byte[] data = cosPacket.Skip(7).Take(4).ToArray();
        int unkownCardBits = ExtractUnknownCardBits(data);

        // With bytes 12 to 17 holding 1 to 6 and zero card bits, the string is "0.6.5.4.3.2.1".
        string otherInfo = $"{unkownCardBits}.{byte3}.{byte2}.{byte1}.{byte0}.{byte5}.{byte4}";
        _eventCosInfo.EventInfoData.OtherInfo = otherInfo;
    }

    /// <summary>
    /// Extracts unknown card bits at positions 9-14 from 4-byte raw data
    /// </summary>
    /// <param name="cosData">The 4-byte raw card data</param>
    /// <returns>Integer representing bits at positions 9-14</returns>
    private int ExtractUnknownCardBits(byte[] cosData)
    {
        // Convert 4 bytes to a single integer (little endian)
        int convertedValue = 0;
        // A packet shorter than 11 bytes gives fewer than four bytes, so the result is 0.
        if (cosData.Length >= 4)
        {
            convertedValue = cosData[0] + (cosData[1] << 8) + (cosData[2] << 16) + (cosData[3] << 24);
        }

        // Extract unknown/other bits from positions 9-14
        int unknown = (convertedValue >> 9) & 0x3F; // "Unknown/other bits from 9-14 (6 bits)"
        // For example, a second byte of 0x7E sets bits 9-14, giving 63.
        return unknown;
    }
    /// <summary>
    /// Opens its own context, disposed on return, and bypasses global query filters while still
    /// excluding deleted rows; only the first match is used. A linked cardholder id above 0 is
    /// stored on the event and passed to CheckAndSendUserToPanel with the card. Otherwise the card
    /// name goes into UserInfo, and no match changes nothing.
    /// </summary>
    protected async Task CheckAndAddCardholderInfo(string rawCardData)
    {
        using var dbContext = quadavanServiceDbContext.CreateDbContext();
        var card = await dbContext.Credentials.IgnoreQueryFilters()
            .Where(c => c.RawData == rawCardData && !c.IsDeleted)
            .FirstOrDefaultAsync();

        if (card != null)
        {
            if (card.CardHolderId != null && card.CardHolderId > 0)
            {
                _eventCosInfo.CardHolderId = card.CardHolderId;
                await CheckAndSendUserToPanel(dbContext, card);
            }
            else
            {
                _eventCosInfo.EventInfoData.UserInfo = card.Name;
            }
        }
    }
}
