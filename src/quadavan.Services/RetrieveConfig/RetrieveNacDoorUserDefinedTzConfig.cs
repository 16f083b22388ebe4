/*
 * Decodes a list of 6-byte timezone segments for a door. It puts the list into either the override
 * slot or the low-security slot of the inherited CombinedDoorOptions, depending on the sub-header.
 * The second constructor lets the same decoder be used for a sub-header chosen by the caller.
 */
using System.Text.Json;
using quadavan.Entities;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.RetrieveConfig
{
    internal class RetrieveNacDoorUserDefinedTzConfig : RetrieveNacDoorLiftOptionsConfig
    {
        public RetrieveNacDoorUserDefinedTzConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
            _header = GalbevexProtocol.Header.SecurityConfiguration;
            _subHeader = GalbevexProtocol.SubHeader.SecurityOverrideTimezone;
        }

        public RetrieveNacDoorUserDefinedTzConfig(GalbevexProtocol.SubHeader subHeader, ICommsConnection commsConnection) : base(commsConnection)
        {
            _header = GalbevexProtocol.Header.SecurityConfiguration;
            _subHeader = subHeader;
        }

        protected override string DecodePacket(byte[] packet)
        {
            List<TimezoneSegment> timeZoneSeg = new List<TimezoneSegment>();

            int startIndex = 4;
            // The segment count comes from the length byte at index 1, using integer division by
            // 6. A length of 48 gives 8 segments, and so does a length of 50.
            int payloadLength = TcUtility.GetByte(packet, 1);
            int segmentCount = payloadLength / 6;
            for (int i = 0; i < segmentCount; i++)
            {
                TimezoneSegment seg = new TimezoneSegment
                {
                    StartHour = TcUtility.GetByte(packet, ref startIndex),
                    StartMinute = TcUtility.GetByte(packet, ref startIndex),
                    EndHour = TcUtility.GetByte(packet, ref startIndex),
                    EndMinute = TcUtility.GetByte(packet, ref startIndex),
                    SegmentDays = TcUtility.GetByte(packet, ref startIndex),
                    HolidayTypes = TcUtility.GetByte(packet, ref startIndex)
                };
                // A segment with no days and no holiday types is treated as unused and skipped.
                // Its six bytes have already been read, so the segments after it stay aligned.
                if (seg.SegmentDays == 0 && seg.HolidayTypes == 0)
                {
                    continue;
                }
                timeZoneSeg.Add(seg);
            }

            // With any sub-header other than these two, the decoded list is dropped. The combined
            // options are still serialized unchanged.
            if (_subHeader == GalbevexProtocol.SubHeader.SecurityOverrideTimezone) // Override Timezone Segments
            {
                CombinedDoorOptions.OverrideTzSegments = timeZoneSeg;
            }
            if (_subHeader == GalbevexProtocol.SubHeader.SecurityLowSecurityTimezone) // Low Security Timezone Segments
            {
                CombinedDoorOptions.LowSecurityTzSegments = timeZoneSeg;
            }

            return JsonSerializer.Serialize(CombinedDoorOptions);
        }
    }
}
