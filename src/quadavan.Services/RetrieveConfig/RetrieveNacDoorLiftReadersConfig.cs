/*
 * Fetches reader records for a range of doors from a panel and turns each reply into a JSON
 * record. ExecuteCommandAsync reads the first door, last door and door group from the message's
 * UIDs. It then asks for the range in chunks, using the base class's RetrieveConfigDataAsync.
 * GetCurrentRecord, GetDeviceName and DecodePacket tell that base class how to read each reply.
 * When the loop ends, RemoveReadersNotInPanel deletes the reader devices whose numbers are held in
 * _requestList.
 */
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using quadavan.Entities;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.RetrieveConfig
{
    internal class RetrieveNacDoorLiftReadersConfig : RetrieveSubHeaderDeviceConfig
    {
        /// <summary>
        /// 16 is the default that leaves requests unchanged. Any other value adds a unit shell
        /// header and rebases the door group in ExecuteCommandAsync.
        /// </summary>
        private int _dgpNo = 16;

        public RetrieveNacDoorLiftReadersConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
            _header = GalbevexProtocol.Header.SecurityConfiguration;
            _subHeader = GalbevexProtocol.SubHeader.SecurityAccessReaders;
        }

        public int DgpNumber
        {
            set { _dgpNo = value; }
        }

        /// <summary>
        /// The record number sits in byte 4 of each reply, and the retrieve loop resumes from it.
        /// </summary>
        protected override int GetCurrentRecord(byte[] packet)
        {
            return TcUtility.GetByte(packet, 4);
        }

        protected override void AddUnitShellHeader(List<byte> packet)
        {
            if (_dgpNo != 16)
            {
                GalbevexProtocol.AddUnitShellHeader(packet, _dgpNo);
            }
        }

        public override async Task<ErrorCode> ExecuteCommandAsync()
        {
            if (_header == 0) // not yet set common fields
            {
                return ErrorCode.InternalError;
            }

            // Only the low byte of each number goes into the request, because of the byte casts
            // below.
            int lastDoor = UidHelper.GetDeviceNumber(_msg.EndUid);
            int doorNo = UidHelper.GetDeviceNumber(_msg.StartUid);
            int doorGroup = UidHelper.GetParentNumber(_msg.StartUid);

            if (_dgpNo != 16)
            {
                // Turns the parent number into a group index relative to _dgpNo. If NacStartDoorNo
                // returned 9 and the parent number were 10, the group sent would be 2.
                doorGroup = doorGroup - ServiceCoreConsts.NacStartDoorNo(_dgpNo) + 1;
            }

            // The loop is do-while, so one request is always sent, even when the start door is
            // after the last door.
            do
            {
                List<byte> cmdPacket = new List<byte>
                {
                    (byte) _header,
                    (byte) _subHeader,
                    (byte) (doorGroup),
                    (byte) (doorNo),
                    (byte) (lastDoor)
                };

                // A result of -1 stops the loop. Any other value is the last record returned, so
                // the next chunk starts one past it. For example, asking for doors 1 to 8 and
                // getting back up to 3 makes the next request start at 4.
                int currentNo = await RetrieveConfigDataAsync(cmdPacket);
                if (currentNo != -1)
                {
                    doorNo = currentNo + 1;
                }
                else
                {
                    break;
                }
            } while (doorNo <= lastDoor);

            await RemoveReadersNotInPanel();

            return ErrorCode.NoError;
        }

        protected override string GetDeviceName(byte[] packet)
        {
            // The reader fields that DecodePacket reads from offset 5 end at offset 28, which is
            // where the name read begins. The width passed for it is 30.
            return TcUtility.GetName(packet, 28, 30);
        }

        protected override string DecodePacket(byte[] packet)
        {
            NacDoorLiftReaderData data = new NacDoorLiftReaderData();
            // Bytes 0 to 4 are skipped. The fields read from here are the bus (5), sub-address
            // (6), a 2-byte device number (7-8), options (9), 16 LCD/LED bytes (10-25), then
            // Wiegand options and card format.
            int startIndex = 5;
      
            data.Bus = TcUtility.GetByte(packet, ref startIndex);
            data.SubAddress = TcUtility.GetByte(packet, ref startIndex);
            data.DeviceNumber = TcUtility.GetUInt16(packet, ref startIndex);
            data.ReaderOptions = TcUtility.GetByte(packet, ref startIndex);

            data.LcdRasLeds = new List<byte>();
            for (int i = 0; i < 16; i++)
            {
                data.LcdRasLeds.Add(TcUtility.GetByte(packet, ref startIndex));
            }

            data.WiegandLedOptions = TcUtility.GetByte(packet, ref startIndex);
            data.CardFormat = TcUtility.GetByte(packet, ref startIndex);

            return JsonSerializer.Serialize(data);
        }

        protected async Task RemoveReadersNotInPanel()
        {
            int parentNumber = UidHelper.GetParentNumber(_msg.StartUid);
            int controllerId = UidHelper.GetControllerId(_msg.StartUid);

            // SaveChangesAsync is called only when at least one removal was queued.
            if (_requestList.Count > 0)
            {
                foreach (int reqDevNo in _requestList)
                {
                    String readerUid = UidHelper.BuildDeviceUid(DeviceType.NacReader, controllerId, parentNumber, reqDevNo);
                    _dbContext.Devices.RemoveRange(_dbContext.Devices.Where(x => x.DeviceUid == readerUid));
                }
                await _dbContext.SaveChangesAsync();
            }
        }
    }
}
