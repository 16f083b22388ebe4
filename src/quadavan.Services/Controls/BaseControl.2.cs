/*
 * Shared base for device controls. A caller stores the target uid and the extra parameters through
 * SetParameterAsync, then calls the one-argument ExecuteCommandAsync, which forwards to the
 * subclass override with that stored uid. Subclasses set _command and _commandProtocolMap in their
 * constructors and read the protocol command byte through GetCommandHeader. They convert replies
 * with ParseResponseResult or report failures as events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCore.Api;
using PS = quadavan.ServiceCommon.Shared;

namespace quadavan.Services.Controls
{
    abstract class BaseControl:IExecuteCommand,ICommsCommand
    {
        protected string _uid;
        protected IList<ActionParameter> _parameters;
        protected ControlCommand _command;
        protected Dictionary<ControlCommand, byte> _commandProtocolMap;

        public abstract Task<ErrorCode> ExecuteCommandAsync(ICommsConnection commsConnection,
            string deviceUid);


        public virtual Task SetParameterAsync(ICommsConnection commsConnection, ServiceCommon.DeviceCommandAction msg)
        {
            // The message must be a CommandAction; any other DeviceCommandAction type makes this
            // cast throw InvalidCastException.
            CommandAction ca = (CommandAction)msg;
            _uid = msg.DeviceUid;
            _parameters = ca.ExtraParameters;
            return Task.CompletedTask;
        }

        protected virtual byte GetCommandHeader()
        {            
            // Throws ArgumentException when no map was set or the current command has no entry in
            // it.
            if (_commandProtocolMap != null && _commandProtocolMap.ContainsKey(_command))
            {
                return _commandProtocolMap[_command];
            }
            else
            {
                throw new ArgumentException($"{this} command unsupported {_command}");
            }
        }

        public Task<ErrorCode> ExecuteCommandAsync(ICommsConnection commsConnection)
        {
            // Uses the uid saved by SetParameterAsync, so that call must come first.
            return ExecuteCommandAsync(commsConnection, _uid);
        }

        

        public static ErrorCode ParseResponseResult(byte[] response)
        {
            return GalbevexProtocol.ConvertResponseCodeToErrorCode(GalbevexProtocol.GetResponseCode(response));
        }       
        
        protected async Task<ErrorCode> SendProtocolCommandAsync(ICommsConnection commsConnection,
                              IList<byte> protocol)
        {
            var result = await commsConnection.SendPacketAsync(protocol.ToArray());
            return ParseResponseResult(result);
        }

        protected async Task RaiseCommandFailedEvent(string deviceUid,string reason)
        {
            // The failure event carries the device uid, the controller id taken from that uid, and
            // the reason text in OtherInfo.
            var eci = new ServiceCore.Messages.EventCosInfo();
            eci.DeviceUid = deviceUid;
            eci.EventCode = EventCode.ControlCommandFail;
            eci.ControllerId = UidHelper.GetControllerId(deviceUid);
            eci.EventInfoData = new PS.EventInfoData();
            eci.EventInfoData.OtherInfo = reason;

            await EventServiceClient.RaiseEventAsync(eci,false);
        }

    }
}
