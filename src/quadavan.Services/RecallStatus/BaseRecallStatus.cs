/*
 * Reads status records from a controller over a comms connection and turns each returned record
 * into a call to a subclass's ProcessRecallResponse. SetParameterAsync must run first: it stores
 * the message that ExecuteCommandAsync reads the record range from, and fills controller data from
 * the cached parent controller. ExecuteCommandAsync sends requests for the range in chunks.
 * RetrieveStatusDataAsync sends one request through SendToController, splits the reply with
 * ParseResponsePacket, and reports the last record handled so the next chunk starts after it.
 * _returnErrorCode is overwritten by every send, so it reflects the most recent reply.
 */
using Microsoft.Extensions.Logging;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using quadavan.Services.Controls;
using quadavan.Services.RetrieveConfig;
using static quadavan.ServiceCore.Shared.TecomProtocol;

namespace quadavan.Services.RecallStatus;

internal abstract class BaseRecallStatus : IRetrieveCommand
{
    protected RetrieveDeviceMsg _msg;
    protected int _statusLength;
    protected int _deviceNumberLength = 1;
    protected readonly ILogger _logger = ServiceLogger.Instance.GetLogger();
    protected readonly ICommsConnection _commsConnection;
    protected readonly ControllerData _controllerData;
    protected Header _header;
    protected bool _skipRaisingCompleteEvent;
    protected ErrorCode _returnErrorCode;

    public BaseRecallStatus(ICommsConnection commsConnection)
    {
        _commsConnection = commsConnection;
        _controllerData = new ControllerData();
    }

    public virtual async Task SetParameterAsync(RetrieveDeviceMsg msg)
    {
        _msg = msg;
        _controllerData.Id = UidHelper.GetControllerId(_msg.StartUid);
        // The parent controller's uid is built with device number 0, and its cached row, if any,
        // supplies region, site, tenant and model.
        var parentUid = UidHelper.BuildDeviceUid(DeviceType.Controller, 0, _controllerData.Id);
        var parentCache = CachedManager.Instance.GetDbDeviceInfo(parentUid);

        if (parentCache != null)
        {
            _controllerData.RegionId = parentCache.FirstAllowedRegionId;
            _controllerData.SiteId = parentCache.SiteId;
            _controllerData.TenantId = parentCache.TenantId;
            _controllerData.Model = (PanelModel)(parentCache.Model ?? 0);
        }

        await RaiseRequestingEventAsync();
    }

    protected virtual Task RaiseRequestingEventAsync(
        EventCode eventCode = EventCode.RequestingRecallStatus,
        string reason = null)
    {
        return Task.CompletedTask;
    }

    public virtual async Task<ErrorCode> ExecuteCommandAsync()
    {
        int startRec = UidHelper.GetDeviceNumber(_msg.StartUid);
        // With no EndUid the range is the single start record.
        int endRec = _msg.EndUid != null ? UidHelper.GetDeviceNumber(_msg.EndUid) : startRec;

        // A zero header means no recall command exists, so nothing is sent and no completion event
        // is raised.
        if (_header != 0)
        {
            do
            {
                var packet = new List<byte>();
                AddRecordNumber(packet, startRec);
                AddRecordNumber(packet, endRec);
                var curRec = await RetrieveStatusDataAsync(packet);
                if (curRec == -1)
                {
                    break;
                }

                // The controller may answer with fewer records than asked, so the next request
                // starts after the last one handled; for example, asking for 1 to 10 and getting 1
                // to 4 back makes the next request 5 to 10.
                startRec = curRec + 1;
            }
            while (startRec <= endRec);

            if (!_skipRaisingCompleteEvent)
            {
                await RaiseRequestingEventAsync(EventCode.RequestedRecallStatus);
            }
        }

        return _returnErrorCode;
    }

    protected virtual void AddRecordNumber(List<byte> payload, int number)
    {
        // Writes one byte, so numbers above 255 keep only their low 8 bits, for example 300
        // becomes 44.
        payload.Add((byte)number);
    }

    protected virtual async Task<byte[]> SendToController(IList<byte> packet)
    {
        // A disabled controller is not contacted, and the null reply makes the caller stop.
        if (PanelService.IsControllerDisabled(null, _commsConnection.ControllerId))
        {
            _returnErrorCode = ErrorCode.ControllerNotFound;
            return null;
        }

        bool busy = false;
        byte[] response = null;
        do
        {
            if (busy)
            {
                await Task.Delay(2000);
            }

            response = await _commsConnection.SendPacketAsync(packet.ToArray());
            // A Busy reply is retried every 2 seconds with no retry limit; a null reply ends the
            // loop at once.
            busy = response != null && TecomProtocol.GetResponseCode(response) == ResponseCode.Busy;
        }
        while (busy);

        _returnErrorCode = BaseControl.ParseResponseResult(response);
        return response;
    }

    protected virtual async Task<int> RetrieveStatusDataAsync(List<byte> payload)
    {
        var inputBuffer = new List<byte>();
        inputBuffer.Add((byte)_header);
        inputBuffer.Add((byte)payload.Count);
        inputBuffer.AddRange(payload);
        // Runs after the header, length and payload are added, so any bytes it adds go at the end
        // of the buffer.
        AddUnitShellHeader(inputBuffer);
 
        var currentRecord = -1;
        var response = await SendToController(inputBuffer.ToArray());
        if (response != null)
        {
            var packets = ParseResponsePacket(response);
            if (packets.Count > 0)
            {
                foreach (var packet in packets)
                {
                    currentRecord = GetCurrentRecord(packet);
                    // A record number of 0, or a reply with no packets, ends the whole range with
                    // -1.
                    if (currentRecord > 0)
                    {
                        await ProcessRecallResponse(packet);
                    }
                    else
                    {
                        currentRecord = -1;
                        break;
                    }
                }

                return currentRecord;
            }
        }

        return -1;
    }

    protected virtual int GetCurrentRecord(byte[] payload)
    {
        // Rebuilt packets hold header, length and then record number, so byte 2 is the record
        // number.
        return payload.GetByte(2);
    }

    protected virtual void AddUnitShellHeader(List<byte> packet)
    {
    }

    protected virtual int GetStartRecordNumber(byte[] response)
    {
        return response.GetByte(7);
    }

    protected virtual List<byte[]> ParseResponsePacket(byte[] response)
    {
        List<byte[]> packets = new List<byte[]>();

        // Only replies of at least 7 bytes whose byte 1 has a zero low nibble are split; any other
        // reply gives an empty list.
        if (response.Length >= 7 && (response[1] & 0x0F) == 0)
        {
            Header responseHeader = (Header)response.GetByte(5);
            if (responseHeader == Header.RecallIpAddr)
            {
                packets = RetrieveBaseConfig.ParseResponsePacket(response);
            }
            else if (responseHeader != Header.IllegalWrite2 && responseHeader != Header.RecordNotFound)
            {
                int offset = 7 + _deviceNumberLength;
                int length = response.GetByte(6);
                int statusLength = _deviceNumberLength + _statusLength;
                // Byte 6 counts the record number bytes plus all status bytes; with 1 record byte,
                // 3 status bytes and a length of 10, (10 - 1) / 3 gives 3 records.
                int numberOfPackets = (length - _deviceNumberLength) / _statusLength;
                int startRec = GetStartRecordNumber(response);
                for (int i = 0; i < numberOfPackets; i++)
                {
                    var packet = new List<byte>();
                    // Each record is rebuilt in request layout (header, length, record number,
                    // status) so that GetCurrentRecord and ProcessRecallResponse can read every
                    // record the same way.
                    packet.Add((byte)responseHeader);
                    packet.Add((byte)statusLength);
                    AddRecordNumber(packet, startRec);
                    for (int j = 0; j < _statusLength; j++)
                    {
                        packet.Add(response.GetByte(ref offset));
                    }

                    packets.Add(packet.ToArray());
                    startRec++;
                }
            }
        }

        return packets;
    }

    protected abstract Task ProcessRecallResponse(byte[] response);
}
