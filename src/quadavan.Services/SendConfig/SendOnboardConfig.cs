/*
 * Turns a JSON onboard layout into an ordered list of driver command packets for reader buses 4
 * and 5. EncodeConfigDataAsync deserializes the data, then adds one reader-options packet covering
 * both buses, then one LED-delete packet per bus, then an LED-feature packet for each bus that
 * qualifies. Deletes are always queued before any LED features are added. The static packers only
 * build byte lists and share no state, while querying and deleting are inherited from
 * SendPanelCommonConfig.
 */
using quadavan.ServiceCore.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.Services.RetrieveConfig;
using quadavan.ServiceCore.Messages;
using Microsoft.EntityFrameworkCore;
using Abp.Collections.Extensions;

namespace quadavan.Services.SendConfig
{
    [Config(DeviceType.PanelOnboardLayout)]
    internal class SendOnboardConfig : SendPanelCommonConfig
    {
        public SendOnboardConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
        }

        protected override Task<IList<byte[]>> EncodeConfigDataAsync(string configData)
        {
            PanelOnboardData onboardData = JsonSerializer.Deserialize<PanelOnboardData>(configData);

            // First write to PanelCode driver for all configured reader protocols
            var dataPacket = PackReaderOptionsData(onboardData.ReaderOptions);

            // Store the existing one in the return list
            IList<byte[]> countList = new List<byte[]>()
            {
                dataPacket.ToArray()
            };

            // Then delete the existing OSDP LED features for all readers
            for (int busId = 4; busId <= 5; busId++)
            {
                var deleteList = PackOsdpLedOptionsDelete(busId);
                countList.Add(deleteList.ToArray());
            }

            for (int busId = 4; busId <= 5; busId++)
            {
                // Send OSDP Led features for readers
                var busItem = onboardData.ReaderOptions.IsNullOrEmpty() ? null : onboardData.ReaderOptions.FirstOrDefault(x => x.BusId == busId);
                // Only the low three bits of ProtocolId are tested. For example, 0x09 & 0x7 = 1
                // passes, while 0x0A & 0x7 = 2 skips LED features for that bus.
                if (busItem != null && (busItem.ProtocolId & 0x7) == 1)
                {
                    // Send OSDP LED features if present
                    var ledOptions = PackOsdpLedOptions(busId, onboardData.OsdpLedFeatures);
                    // PackOsdpLedOptions returns an empty list when the bus has no features, so no
                    // zero-length packet is queued.
                    if (ledOptions.IsNullOrEmpty() == false)
                    {
                        countList.Add(ledOptions.ToArray());
                    }
                }
            }
            return Task.FromResult(countList);
        }

        /// <summary>
        /// Builds a single command that always holds entries for both buses in the same order.
        /// </summary>
        public static List<byte> PackReaderOptionsData(IList<BusConfigData> readerOptions)
        {
            List<byte> dataPacket = new();

            {
                for (int busId = 4; busId <= 5; busId++)
                {
                    // A null or empty list, or a bus with no entry, falls back to a default
                    // BusConfigData, so both bus entries are still written.
                    var readerItem = readerOptions.IsNullOrEmpty() ? null : readerOptions.FirstOrDefault(x => x.BusId == busId);
                    if (readerItem == null)
                    {
                        readerItem = new BusConfigData();
                    }

                    // PanelCode reader options command
                    dataPacket.Add(0x13);

                    // Bus address
                    dataPacket.Add((byte)busId);

                    // Bus protocol
                    dataPacket.Add(readerItem.ProtocolId);
                    
                    // Bus baud rate
                    dataPacket.Add(readerItem.BaudRate);
                    
                    // Bus encryption key
                    string encrKey = CryptoPrivate.DecryptCypherText(readerItem.EncryptionKey);
                    // The stored key is ciphertext and is decrypted before being written into the
                    // 16-byte key field.
                    TcUtility.AddString(dataPacket, encrKey, 16);
                }

                // Construct the complete PanelCode driver command
                List<byte> headPacket = [0xa3, 0x14, .. dataPacket];
                List<byte> completePacket = new();
                completePacket.Add(0x7d);
                // The length byte counts headPacket, including its 0xa3 and 0x14 bytes but not
                // 0x7d or itself. The cast to byte wraps if the count exceeds 255.
                completePacket.Add((byte)(headPacket.Count));
                completePacket.AddRange(headPacket);

                return completePacket;
            }
        }

        /// <summary>
        /// The payload is fixed at four bytes, so the result is always six bytes: a2 04 0a busId 00
        /// 00.
        /// </summary>
        public static List<byte> PackOsdpLedOptionsDelete(int busId)
        {
            List<byte> dataPacket = new()
            {
                // Command
                0x0A,
                (byte)busId,

                // Reserved
                0,
                0
            };

            // Construct the complete PanelCode driver command
            List<byte> headPacket = [0xa2, (byte)dataPacket.Count, .. dataPacket];
            return headPacket;
        }

        /// <summary>
        /// Returns an empty list when the list is null or empty, or when the bus has no entry or no
        /// features. Otherwise it returns a2, a length byte, 0a, busId, 0, a field byte count, and
        /// then the feature pairs.
        /// </summary>
        public static List<byte> PackOsdpLedOptions(int busId, IList<OsdpLedOptionsData> osdpLedOptionsDataList)
        {
            List<byte> dataPacket = new();
            List<byte> completePacket = new();

            var thisData = osdpLedOptionsDataList.IsNullOrEmpty() ? null : osdpLedOptionsDataList.FirstOrDefault(x => x.BusId == busId);
            if (thisData != null && !thisData.LedFeatureList.IsNullOrEmpty())
            {
            // Command
            dataPacket.Add((byte)0x0A);
            dataPacket.Add((byte)busId);
            dataPacket.Add(0);

            List<byte> fieldData = new();

            foreach (var item in thisData.LedFeatureList.ToList())
            {
                // The number, colour and model are packed into one byte by adding their shifted
                // values. For example, LedNumber 2, LedColour 1 and LedModel 1 give 2 + 8 + 64 =
                // 74 (0x4A).
                int d = item.LedNumber + (item.LedColour << 3) + (item.LedModel << 6);
                fieldData.Add((byte)d);
                fieldData.Add(item.LedFeatureFunction);
            }

            // This counts bytes rather than features: each feature adds two bytes, so three
            // features write 6.
            dataPacket.Add((byte)fieldData.Count);
            dataPacket.AddRange(fieldData);

            completePacket.Add(0xa2);
            // The length covers everything from 0x0A through the last feature byte, but not 0xa2
            // or the length byte itself.
            completePacket.Add((byte)(dataPacket.Count));
            completePacket.AddRange(dataPacket);
            }

            return completePacket;
        }
    }
}
