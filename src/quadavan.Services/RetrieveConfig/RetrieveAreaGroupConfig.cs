/*
 * Decodes an area group record into the list of areas it contains and their per-area flags,
 * serialized as JSON. The packet holds five bitmaps of 13 bytes each, with one bit per area from 1
 * to 99. The assignment map starts at offset 3, followed by the maps read as Arm, Disarm, Reset
 * and Timed at offsets 16, 29, 42 and 55.
 */
using System.Collections.Generic;
using System.Text.Json;
using quadavan.ServiceCore.Shared;
using static quadavan.ServiceCore.Shared.TecomProtocol;

namespace quadavan.Services.RetrieveConfig
{
    [Config(DeviceType.AreaGroup)]
    class RetrieveAreaGroupConfig : RetrieveCommonConfig
    {
        public RetrieveAreaGroupConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
            _header = Header.AreaGroup;
        }

        protected override string DecodePacket(byte[] packet)
        {
            AreaGroupData data = new AreaGroupData();
            int recordPointer = 3;
            int PriLocked_pointer = 16;
            int SecLocked_pointer = 29;
            int AreaUnsealed_pointer = 42;
            int AreaSealed_pointer = 55;

            data.AssignedAreas = new List<AssignedArea>();

            for (int i = 0; i < 99; i++)
            {
                // Area index i sits at bit i % 8 of byte i / 8 in every bitmap. For example, area
                // 10 is i = 9, which gives byte offset 1 and mask 0x02, so its assignment bit is
                // in packet[4].
                int update_byte_offset = i / 8;
                int pos_offset = i % 8;

                AssignedArea assignedArea = new AssignedArea();

                // Check if this area is assigned
                if ((TcUtility.GetByte(packet, recordPointer + update_byte_offset) & (1 << pos_offset)) != 0)
                {
                    // Areas are numbered from 1, and unassigned areas are left out of the list
                    // rather than added with false flags.
                    assignedArea.Area = i + 1;

                    assignedArea.Arm = (TcUtility.GetByte(packet, PriLocked_pointer + update_byte_offset) & (1 << pos_offset)) != 0;
                    assignedArea.Disarm = (TcUtility.GetByte(packet, SecLocked_pointer + update_byte_offset) & (1 << pos_offset)) != 0;
                    assignedArea.Reset = (TcUtility.GetByte(packet, AreaUnsealed_pointer + update_byte_offset) & (1 << pos_offset)) != 0;
                    assignedArea.Timed = (TcUtility.GetByte(packet, AreaSealed_pointer + update_byte_offset) & (1 << pos_offset)) != 0;
                    assignedArea.Assigned = true;

                    data.AssignedAreas.Add(assignedArea);
                }
            }
            return JsonSerializer.Serialize(data);
        }
    }
}
