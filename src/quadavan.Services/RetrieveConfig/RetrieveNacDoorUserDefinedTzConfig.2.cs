/*
 * Decodes a timezone reply for lift doors into a list of active segments. The list is placed in
 * the shared CombinedDoorOptions inherited from the lift options class, and that whole object is
 * returned as JSON. The default constructor asks for the override timezone. The second constructor
 * takes any sub-header, and DecodePacket uses that sub-header to decide which timezone list it
 * fills.
 */
using System.Collections.Generic;
using System.Text.Json;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using quadavan.ServiceCommon;


namespace quadavan.Services.RetrieveConfig
{
    internal class RetrieveNacDoorUserDefinedTzConfig : RetrieveNacDoorLiftOptionsConfig
    {
        public RetrieveNacDoorUserDefinedTzConfig(ICommsConnection commsConnection)
            : base(commsConnection)
        {
            _header = GalbevexProtocol.Header.NAC_LIFT_SEQUENTIAL;
            _subHeader = GalbevexProtocol.SubHeader.LIFT_UPDATE_OVERRIDE_TZ;
        }

        /// <summary>
        /// Lets a caller choose the sub-header, such as the low security mode timezone, while
        /// keeping the lift sequential header.
        /// </summary>
        public RetrieveNacDoorUserDefinedTzConfig(GalbevexProtocol.SubHeader subHeader, ICommsConnection commsConnection)
            : base(commsConnection)
        {
            _header = GalbevexProtocol.Header.NAC_LIFT_SEQUENTIAL;
            _subHeader = subHeader;
        }

        protected override string DecodePacket(byte[] packet)
        {
            // Decode the packet
            List<TimezoneSegment> tzSegments = new List<TimezoneSegment>();

            int index = 4;
            // Each segment takes 6 bytes, so the count is the byte at offset 1 divided by 6.
            // Integer division drops a remainder: 48 gives 8 segments and 50 also gives 8.
            int segmentCount = TcUtility.GetByte(packet, 1, 0x00) / 6;
            for (int i = 0; i < segmentCount; ++i)
            {
                TimezoneSegment segment = new TimezoneSegment();
                segment.StartHour = TcUtility.GetByte(packet, ref index, 0x00);
                segment.StartMinute = TcUtility.GetByte(packet, ref index, 0x00);
                segment.EndHour = TcUtility.GetByte(packet, ref index, 0x00);
                segment.EndMinute = TcUtility.GetByte(packet, ref index, 0x00);
                segment.SegmentDays = TcUtility.GetByte(packet, ref index, 0x00);
                segment.HolidayTypes = TcUtility.GetByte(packet, ref index, 0x00);

                // A segment with no days and no holiday types is treated as unused and dropped.
                if (segment.SegmentDays != 0 || segment.HolidayTypes != 0)
                    tzSegments.Add(segment);
            }

            // Any other sub-header leaves both lists untouched, but the shared options are still
            // serialized.
            if (_subHeader == GalbevexProtocol.SubHeader.LIFT_UPDATE_OVERRIDE_TZ)
                CombinedDoorOptions.OverrideTzSegments = tzSegments;
            else if (_subHeader == GalbevexProtocol.SubHeader.LIFT_UPDATE_LOW_SECURITY_MODE_TZ)
                CombinedDoorOptions.LowSecurityTzSegments = tzSegments;

            return JsonSerializer.Serialize(CombinedDoorOptions);
        }
    }
}
