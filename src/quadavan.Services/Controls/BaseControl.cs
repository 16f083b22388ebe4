using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Database;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;


namespace quadavan.Services.Controls
{
    /// <summary>
    /// Subclass constructors must set _command and _commandProtocolMap. GetCommandHeader relies on
    /// both.
    /// </summary>
    internal abstract class BaseControl : IExecuteCommand, ICommsCommand
    {
        protected string _uid;
        protected IList<ActionParameter> _parameters;
        protected ControlCommand _command;
        protected Dictionary<ControlCommand, byte> _commandProtocolMap;

        /// <summary>
        /// Executes the device command asynchronous.
        /// </summary>
        /// <param name="commsConnection">The communications connection.</param>
        /// <param name="deviceUid">The device uid.</param>
        /// <returns></returns>
        public abstract Task<ErrorCode> ExecuteCommandAsync(ICommsConnection commsConnection, string deviceUid);

        /// <summary>
        /// Must run before the parameterless ExecuteCommandAsync, which sends to the stored _uid.
        /// It also supplies the _parameters that AutomationControl reads.
        /// </summary>
        public virtual Task SetParameterAsync(ICommsConnection commsConnection, DeviceCommandAction msg)
        {
            _uid = msg.DeviceUid;
            _parameters = msg.ExtraParameters;

            return Task.CompletedTask;
        }

        /// <summary>
        /// Gets the command header.
        /// </summary>
        /// <returns></returns>
        protected virtual byte GetCommandHeader()
        {
            // A null map, or a command absent from it, throws ArgumentException at packet build
            // time rather than at construction.
            if (_commandProtocolMap != null && _commandProtocolMap.ContainsKey(_command))
            {
                return _commandProtocolMap[_command];
            }
            else
            {
                throw new ArgumentException($"{this} command unsupported {_command}");
            }
        }

        /// <summary>
        /// Executes the command asynchronous.
        /// </summary>
        /// <param name="commsConnection">The communications connection.</param>
        /// <returns></returns>
        public Task<ErrorCode> ExecuteCommandAsync(ICommsConnection commsConnection)
        {
            // _uid stays null unless SetParameterAsync ran or a constructor set it.
            return ExecuteCommandAsync(commsConnection, _uid);
        }

        /// <summary>
        /// Parses the response result.
        /// </summary>
        /// <param name="response">The response.</param>
        /// <returns></returns>
        public static ErrorCode ParseResponseResult(byte[] response)
        {
            // Replies without a per-command status decode share this generic response-code
            // mapping.
            return TecomProtocol.ConvertResponseCodeToErrorCode(TecomProtocol.GetResponseCode(response));
        }

        /// <summary>
        /// Sends the protocol command asynchronous.
        /// </summary>
        /// <param name="commsConnection">The communications connection.</param>
        /// <param name="protocol">The protocol.</param>
        /// <returns></returns>
        protected async Task<ErrorCode> SendProtocolCommandAsync(ICommsConnection commsConnection, IList<byte> protocol)
        {
            return ParseResponseResult(await commsConnection.SendPacketAsync(protocol.ToArray()));
        }

        /// <summary>
        /// Raises the command failed event.
        /// </summary>
        /// <param name="deviceUid">The device uid.</param>
        /// <param name="reason">The reason.</param>
        /// <returns></returns>
        protected async Task RaiseCommandFailedEvent(string deviceUid, string reason)
        {
            // The controller id is derived from the same uid, and the failure text goes in
            // OtherInfo.
            EventCosInfo ev = new EventCosInfo();
            ev.DeviceUid = deviceUid;
            ev.EventCode = EventCode.CommandFailed;
            ev.ControllerId = UidHelper.GetControllerId(deviceUid);
            ev.EventInfoData = new EventInfoData();
            ev.EventInfoData.OtherInfo = reason;
#pragma warning disable CS0612 // Type or member is obsolete
            await EventServiceClient.RaiseEventAsync(ev, (byte)90, 0);
#pragma warning restore CS0612 // Type or member is obsolete
        }
    }
}
