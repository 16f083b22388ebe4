/*
 * Recalls device status from a controller in one or more request and response rounds.
 * SetParameterAsync must run first: it stores the request, fills controller identity from the
 * device cache and raises the in-process hook. ExecuteCommandAsync then requests a record range.
 * Each round sends header, payload length and the start and end record numbers, resends while the
 * controller answers busy, splits the reply into one packet per record and hands each to the
 * subclass's ProcessRecallResponse. Subclasses set _header and _statusLength in their
 * constructors, and the result of the last send is what gets returned.
 */
using Microsoft.Extensions.Logging;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using quadavan.ServiceCore.Messages;
using quadavan.Services.Controls;
using quadavan.Services.RetrieveConfig;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.RecallStatus
{
    abstract class BaseRecallStatus : IRetrieveCommand
    {
        protected RetrieveDeviceMsg _msg;
        protected int _statusLength;
        /// <summary>
        /// Byte count of a record number in a raw reply; ParseResponsePacket uses it both to skip
        /// past the start number and to size each split record.
        /// </summary>
        protected int _deviceNumberLength = 1;
        protected readonly ICommsConnection _commsConnection;
        protected readonly ControllerData _controllerData;
        protected readonly ILogger _logger = ServiceLogger.Instance.GetLogger();
        protected TecomProtocol.Header _header;
        /// <summary>
        /// When true, ExecuteCommandAsync finishes without raising RecallCompleted.
        /// </summary>
        protected bool _skipRaisingCompleteEvent;
        protected ErrorCode _returnErrorCode = ErrorCode.Success;

        public BaseRecallStatus(ICommsConnection commsConnection)
        {
            _commsConnection = commsConnection;
            _controllerData = new ControllerData();
        }

        public virtual async Task SetParameterAsync(RetrieveDeviceMsg msg)
        {
            _msg = msg;
            // The cache is keyed by the controller's own UID, device number 0. On a cache miss,
            // region, site, tenant and model keep their defaults.
            _controllerData.Id = UidHelper.GetControllerId(_msg.StartUid);
            string uid = UidHelper.BuildDeviceUid(DeviceType.Controller, 0, _controllerData.Id);
            CachedInfo cachedInfo = CachedManager.Instance.GetDbDeviceInfo(uid);
            if (cachedInfo != null)
            {
                _controllerData.RegionId = cachedInfo.FirstAllowedRegionId;
                _controllerData.SiteId = cachedInfo.SiteId;
                _controllerData.TenantId = cachedInfo.TenantId!;
                // A null cached model maps to PanelModel value 0.
                _controllerData.Model = (PanelModel)(cachedInfo.Model ?? 0);
            }

            await RaiseRequestingEventAsync();
        }

        public virtual async Task<ErrorCode> ExecuteCommandAsync()
        {
            int deviceNo = UidHelper.GetDeviceNumber(_msg.StartUid);
            // Without an EndUid the range is the single start record.
            int endRec = _msg.EndUid != null ? UidHelper.GetDeviceNumber(_msg.EndUid) : deviceNo;
            // A zero header means there is no recall command to send: nothing goes out, no
            // completion event is raised, and Success is returned.
            if (_header != 0)
            {
                do
                {
                    List<byte> payload = new List<byte>();
                    AddRecordNumber(payload, deviceNo);
                    AddRecordNumber(payload, endRec);
                    var rec = await RetrieveStatusDataAsync(payload);
                    // A result of -1 means no reply, no usable packets or a rejected record
                    // number, and any remaining range is abandoned.
                    if (rec == -1)
                        break;
                    // The next round resumes after the last record received. For example, a
                    // request for 1..10 that returns records 1..4 is followed by a request for
                    // 5..10.
                    deviceNo = rec + 1;
                } while (deviceNo <= endRec);

                if (!_skipRaisingCompleteEvent)
                    await RaiseRequestingEventAsync(EventCode.RecallCompleted);
            }

            return _returnErrorCode;
        }

        protected virtual async Task<int> RetrieveStatusDataAsync(List<byte> payload)
        {
            // The request layout is header byte, payload byte count, then the payload.
            List<byte> packet = new()
            {
                (byte)_header,
                (byte)payload.Count
            };
            packet.AddRange(payload);
            
            // This hook adds nothing in the base class.
            AddUnitShellHeader(packet);
            var msgRsp = await SendToController(packet.ToArray());
            // The value stays -1 when there is no reply or no split packets. Otherwise it ends as
            // the record number of the last packet processed.
            int record = -1;
            if (msgRsp != null)
            {
                //need to parse each response once received due to possible chained messages
                List<byte[]> rspPackets = ParseResponsePacket(msgRsp);
                if (rspPackets.Count > 0)
                {
                    foreach (byte[] packetRsp in rspPackets)
                    {
                        record = GetCurrentRecord(packetRsp);
                        // Record number 0 is treated as invalid. Any later packets in the same
                        // reply are skipped.
                        if (record > 0)
                        {
                            await ProcessRecallResponse(packetRsp);
                        }
                        else
                        {
                            record = -1; //firmware quite often is taking wrong number, so quit in this case
                            break;
                        }
                    }
                }
            }

            return record;
        }

        protected virtual int GetCurrentRecord(byte[] payload)
        {
            // In a split packet, byte 2 holds the record number, after the header and length
            // bytes.
            return TcUtility.GetByte(payload, 2);
        }
        protected virtual void AddRecordNumber(List<byte> payload, int number)
        {
            // The cast keeps only the low byte, so 256 would be written as 0.
            payload.Add((byte)number);
        }

        protected virtual void AddUnitShellHeader(List<byte> packet)
        {
        }

        protected abstract Task ProcessRecallResponse(byte[] response);

        protected virtual async Task<byte[]> SendToController(IList<byte> packet)
        {
            // For a disabled panel, the method returns null with PanelDisabled set, and callers
            // treat that as no data.
            if (PanelService.IsControllerDisabled(null, _commsConnection.ControllerId))
            {
                _returnErrorCode = ErrorCode.PanelDisabled;
                return null;
            }

            bool bsy = false;
            byte[]? rtn;
            do
            {
                if (bsy)
                    await Task.Delay(2000);
                rtn = await _commsConnection.SendPacketAsync(packet.ToArray());
                // A busy reply causes a 2 second wait and a resend of the same packet. This
                // repeats until the reply is null or not busy.
                bsy = rtn != null && TecomProtocol.GetResponseCode(rtn) == ResponseCode.Busy;
            } while (bsy);

            // Each send overwrites the stored code, so the final send decides what
            // ExecuteCommandAsync returns.
            _returnErrorCode = BaseControl.ParseResponseResult(rtn);
            return rtn;
        }

        protected virtual int GetStartRecordNumber(byte[] response)
        {
            return TcUtility.GetByte(response, 7);
        }

        protected virtual List<byte[]> ParseResponsePacket(byte[] response)
        {
            List<byte[]> parsePackets = new List<byte[]>();

            // The reply needs at least 7 bytes and a zero low nibble in byte 1; otherwise the
            // result is an empty list.
            if (response.Length >= 7 && (response[1]&0x0F) == 0)
            {
                TecomProtocol.Header hdrRsp = (TecomProtocol.Header)TcUtility.GetByte(response, 5);
                // Byte 5 is the reply header. Chained replies are split by the config parser.
                // Acknowledge or zero headers yield no packets.
                if(hdrRsp == TecomProtocol.Header.Chained)
                    parsePackets = RetrieveBaseConfig.ParseResponsePacket(response);
                else if(hdrRsp != TecomProtocol.Header.Acknowledge && hdrRsp != 0)
                {
                    int pktCnt = 7 + _deviceNumberLength;
                    byte pktLen = TcUtility.GetByte(response, 6);
                    int recLen = _deviceNumberLength + _statusLength;
                    // Byte 6 counts the start number plus the records. With _statusLength 2 and a
                    // length byte of 7: cnt = (7 - 1) / 2 = 3 records, and data starts at byte 8.
                    int cnt = (pktLen - _deviceNumberLength) / _statusLength;
                    int strtRecNum = GetStartRecordNumber(response);
                    for (int i = 0; i < cnt; i++)
                    {
                        List<byte> rsp = new List<byte>();
                        rsp.Add((byte)hdrRsp);
                        rsp.Add((byte)recLen);
                        // Each split packet is header, length (record number plus status bytes),
                        // record number, then the status bytes. Record numbers count up from the
                        // start record.
                        AddRecordNumber(rsp, strtRecNum);
                        for (int j = 0; j < _statusLength; j++)
                        {
                            rsp.Add(TcUtility.GetByte(response, ref pktCnt));
                        }
                        parsePackets.Add(rsp.ToArray());
                        ++strtRecNum;
                    }
                }
            }

            return parsePackets;
        }

        /// <summary>
        /// The default does nothing.
        /// </summary>
        protected virtual Task RaiseRequestingEventAsync(EventCode eventCode = EventCode.RecallInProcess, string? reason = null)
        {
            return Task.CompletedTask;
        }
    }
}
