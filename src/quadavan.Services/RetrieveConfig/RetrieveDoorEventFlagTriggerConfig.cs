using Microsoft.EntityFrameworkCore;
using quadavan.Entities;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.RetrieveConfig
{
    /* This class handles the [Flag trigger name] and [Flag trigger mask] pages (located in Edit Door)
     * The names and the door event flag settings are retrieved per door record
    */
    internal class RetrieveDoorEventFlagTriggerConfig : RetrieveBaseConfig
    {
        /// <summary>
        /// Defaults to true. Clearing it skips name retrieval.
        /// </summary>
        public bool RetrieveName
        {
            get;
            set;
        }

        /// <summary>
        /// Defaults to false, so flag trigger data is fetched only when a caller sets this.
        /// </summary>
        public bool RetrieveEventFlagTrigger
        {
            get;
            set;
        }

        public RetrieveDoorEventFlagTriggerConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
            RetrieveName = true;
        }

        protected async override Task UpdateEntityName(byte[] packet, int recordNo)
        {
            await base.UpdateEntityName(packet, recordNo);

            /* For doors with Aperio Wireless Locks the retrieved name is also
               applied to the flag device with the same record number
            */
            DeviceType type = GetDeviceType(packet);
            // For Aperio doors, the name read for the door is copied to the flag with the same
            // record number.
            if(type == DeviceType.doorAperio || type == DeviceType.doorAperioSingleLock)
            {
                var deviceUid = UidHelper.BuildDeviceUid(DeviceType.flag, _controllerData.Id, recordNo);
                var dbFlagDevice = await _dbContext.Devices.FirstOrDefaultAsync(item => item.DeviceUid == deviceUid && item.IsDeleted == false);
                if(dbFlagDevice != null)
                {
                    // The name starts at byte 3, and byte 2 holds its length.
                    var name = TcUtility.GetName(packet, 3, packet[2]);
                    if (IsNameDifferent(dbFlagDevice.Name, name))
                    {
                        dbFlagDevice.Name = name;
                        _dbContext.Devices.Update(dbFlagDevice);
                        _dbContext.SaveChanges();

                        // The cache is cleared only when the name actually changed.
                        await EventServiceClient.ClearDeviceCacheAsync(deviceUid, 0);
                    }
                }
            }
        }

        protected override Task<ErrorCode> RetrieveEntityName(GalbevexProtocol.Header header)
        {
            if (!RetrieveName)
            {
                return Task.FromResult(ErrorCode.None);
            }

            return base.RetrieveEntityName(header);
        }

        protected virtual async Task<ErrorCode> RetrieveDoorEventFlagTriggerData()
        {
            int current;
            ErrorCode erc = ErrorCode.None;
            // Never run for NAC models.
            if (RetrieveEventFlagTrigger && !TcUtility.IsNACModel(_controllerData.Model))
            {
                current = UidHelper.GetDeviceNumber(_msg.StartUid);
                int endRec = UidHelper.GetDeviceNumber(_msg.EndUid);
                DeviceType deviceType = UidHelper.GetDeviceType(_msg.StartUid);
                // NAC output records are shifted onto door numbers while keeping the range width.
                // Example: start 2, end 5 and a NAC start door S become S+1 to S+4. The onboard
                // NAC is not shifted.
                if(deviceType == DeviceType.outputNac)
                {
                    // add start record to match the stored door to flag onbaord number  
                    var diff = endRec - current;
                    var nacId = UidHelper.GetParentNumber(_msg.StartUid);

                    if (nacId != Constants.OnboardDgpNumber)
                    {
                        current = ServiceCoreConsts.NacStartDoorNo(nacId) + (current - 1);
                        endRec = current + diff;
                    }
                }

                // For each door, retrieve the door event flag settings based on the current door config number
                do
                {
                    // Command 118 followed by the start and end records, each sent as a single
                    // byte.
                    var bytesToExecute = new List<byte> { 118 };
                    bytesToExecute.Add((byte)current);
                    bytesToExecute.Add((byte)endRec);

                    // Wrapped as [37, payload length, payload], for example [37, 3, 118, start,
                    // end].
                    List<byte> querySectionMsg = new List<byte> { 37 };
                    querySectionMsg.Add((byte)bytesToExecute.Count);
                    querySectionMsg.AddRange(bytesToExecute);

                    //Send the Query_Section (indirect read) message to the controller
                    //Response: the return method will send back a new packet(in byte) containing the required data
                    var respPacket = await SendToController(querySectionMsg.ToArray());
                    if(respPacket != null)
                    {
                        // Parse the return packet into a list of sub packet
                        var response = ParseResponsePacket(respPacket);

                        // Create doorEventFlagTriggerData tables for each door configuration based on the available retrieved data
                        if (response.Count > 0)
                        {
                            response.ForEach(item =>
                            {
                                // current follows the record number in byte 2 of each sub packet.
                                // After the loop it moves one past the last record returned, so
                                // the next request resumes from there.
                                current = TcUtility.GetByte(item, 2);
                                DoorEventFlagTriggerData doorEventFlagTrigerData = DecodeDoorEventFlagTriggerPacket(item, current);
                                UpdateDoorEventFlagTriggerData(doorEventFlagTrigerData, current);
                            });
                            current++;
                        }else
                            break;
                    }
                    else
                    {
                        // No reply stops the loop and returns ComsError.
                        erc = ErrorCode.ComsError;
                        break;
                    }

                } while (current <= endRec);
            }

            return erc;
        }

        protected virtual DoorEventFlagTriggerData DecodeDoorEventFlagTriggerPacket(byte[] packet, int recordNo)
        {
            var dataObj = new DoorEventFlagTriggerData();

            // Decodes only when the packet has more than 6 bytes and its length byte plus 2 fits.
            // Otherwise the default object is returned.
            if (packet.Length > 6 && packet[1] + 2 <= packet.Length)
            {
                int currentPos = 3;
                dataObj.DoorEventFlag = TcUtility.GetByte(packet, ref currentPos);
                dataObj.ActiveTime = TcUtility.GetUInt16(packet, ref currentPos);
                dataObj.PreferredCamera = TcUtility.GetByte(packet, ref currentPos);
            }
            
            return dataObj;
        }
        /// <summary>
        /// Does nothing here. Derived classes store the decoded data.
        /// </summary>
        protected virtual void UpdateDoorEventFlagTriggerData(DoorEventFlagTriggerData doorEventFlagTrigerData, int recordNo)
        {

        }
    }
}
