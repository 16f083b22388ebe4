using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.ServiceCore.Api;


/// <summary>
/// Sends panel requests either as RPCs on servicedistribution.request or straight to the queue a
/// controller is registered under. Methods that need a registered queue send nothing and return
/// null when the lookup yields an empty name.
/// </summary>
public class PanelCommsServiceClient : CommonServiceClient
{
    /// <summary>
    /// To send data directly to a specific controller bypassing the comms worker (used for handling SPC GuardIn tunneling e.g.)
    /// </summary>
    /// <param name="panelUid"></param>
    /// <param name="payload"></param>
    /// <returns></returns>
    public async static Task<string> SendDataAsync(string panelUid, string payload)
    {
        // Stays null when no queue is registered for the controller, so callers must handle a null
        // result.
        string? retVal = null;  
        int controllerId = UidHelper.GetControllerId(panelUid);
        string panelQueueName = await ServiceDistributionClient.GetPanelRegisteredInfoAsync(controllerId);

        if (!String.IsNullOrEmpty(panelQueueName))
        {
            IpcMsg<CommsMsg> mqMsg = new IpcMsg<CommsMsg>((int)IpcMsgType.CommsRequestToPanel);
            mqMsg.Body = new CommsMsg { ControllerId = controllerId, Payload = payload };

            // Goes to the panel's own queue, not through servicedistribution.request.
            retVal = await PanelCommsServiceClient.SendRequestMessageAsync(panelQueueName, JsonSerializer.Serialize(mqMsg), "quadavan.default");            
        }

        return retVal;
    }
    #region Send Control Action or Service Mode command to panel (used to request the panel to do on-demand polling or to perform service mode e.g.)
    /// <summary>
    /// Sends an on demand request to panel for action.
    /// Since this call is not causing a status update, hence not putting it into the Service Call Library
    /// This is usually called when a controlled action is requested by the operator
    /// This helps to avoid multiple threads attempting to get control.
    /// </summary>
    /// <param name="msg">DeviceCommandAction</param>
    /// <returns>string</returns>
    public async static Task<string> SendControlActionAsync(DeviceCommandAction msg, string? queueName = null)
    {
        string? retVal = null;

        // A null and an empty queueName both fall through to the registry lookup.
        string _queueName = queueName ?? string.Empty;
        if (String.IsNullOrEmpty(_queueName))
        {
            int controllerId = UidHelper.GetControllerId(msg.DeviceUid);
            // Only Enable asks the lookup with isLogon set.
            bool isLogon = msg.ControlCommand == ControlCommand.Enable;
            _queueName = await ServiceDistributionClient.GetPanelRegisteredInfoAsync(controllerId, isLogon);
        }

        if (!String.IsNullOrEmpty(_queueName))
        {
            // Controller-level commands and device actions share the body type, and ControlHelper
            // picks the message type from the command.
            IpcMsg<DeviceCommandAction> mqMsg = new IpcMsg<DeviceCommandAction>((int)(ControlHelper.IsControllerCommands(msg.ControlCommand) ? IpcMsgType.SendControllerCommand : IpcMsgType.SendDeviceAction))
            {
                Body = msg
            };

            retVal = await PanelCommsServiceClient.SendRequestMessageAsync(_queueName, JsonSerializer.Serialize(mqMsg), "quadavan.default");
        }

        return retVal;
    }

    public static async Task<string> DeviceActionRequestAsync(DeviceActionMsg deviceActionMsg)
    {
        IpcMsg<DeviceActionMsg> mqMsg = new IpcMsg<DeviceActionMsg>((int)IpcMsgType.DeviceAction)
        {
            Body = deviceActionMsg
        };

        // Actions must hold at least one entry, since indexing an empty list throws. Only the
        // first action decides the branch below, even if several are sent.
        ControlCommand controlCommand = deviceActionMsg.Actions[0].ControlCommand;
        if (UidHelper.GetDeviceType(deviceActionMsg.Actions[0].DeviceUid) == DeviceType.Controller)
        {
            // Taken from the message, not derived from the action's DeviceUid.
            int controllerId = deviceActionMsg.ControllerId;
            if (controlCommand == ControlCommand.Disable)
            {
                // Records the Disabled event before the request is sent. There is no return here,
                // so the disable still goes to servicedistribution below.
                await EventServiceClient.UpdateControllerStatusEvent(controllerId, EventCode.Disabled);
            }
            else if (controlCommand == ControlCommand.ActivateServiceMode || controlCommand == ControlCommand.DeactivateServiceMode)
            {
                var eventCode = controlCommand == ControlCommand.ActivateServiceMode ? EventCode.InServiceMode :EventCode.OutServiceMode;

                //In service mode event, the parameter (address2 as duration) only returned 0 when controller goes into service mode. SMainRoot-3330
                int? duration = ControlHelper.ParseParameterNumber(deviceActionMsg.Actions[0].ExtraParameters, ActionParameterType.Duration);
                // Leaving service mode always raises an event, but entering it does so only when a
                // positive duration parses. For example, duration 30 queues ServiceMode with
                // DeviceAddress 30, while 0 or no duration queues nothing.
                if (eventCode == EventCode.OutServiceMode || (duration.HasValue && duration.Value > 0))
                {
                    EventCosInfo eventCosInfo = new EventCosInfo
                    {
                        DeviceUid = UidHelper.BuildDeviceUid(DeviceType.Controller,0, controllerId),
                        EventCode = eventCode,
                        ControllerId = controllerId,
                        DeviceAddress = duration,
                        EventInfoData = new EventInfoData()
                    };
                    await EventServiceClient.AddEventToQueue(eventCosInfo, RawEventPriority.StatusChanged);
                }
                // Service-mode requests for a controller end here. An event may be queued, but
                // nothing is sent on servicedistribution.request and the caller gets an empty
                // string.
                return String.Empty;
            }
        }

        // All other actions, including a controller Disable, go out as an RPC.
        return await SendRpcMessageAsync("servicedistribution.request", JsonSerializer.Serialize(mqMsg));
    }
    #endregion

    #region Send Import Devices (used during learn card operation)
    /// <summary>
    /// To start import of devices via service distribution
    /// </summary>
    /// <param name="importDevicesMsg"></param>
    /// <returns></returns>
    public static Task<string> ImportDevicesRequestAsync(ImportDevicesMsg importDevicesMsg)
    {
        IpcMsg<ImportDevicesMsg> mqMsg = new IpcMsg<ImportDevicesMsg>((int)IpcMsgType.ImportDevices)
        {
            Body = importDevicesMsg
        };

        return SendRpcMessageAsync("servicedistribution.request", JsonSerializer.Serialize(mqMsg));
    }

    /// <summary>
    /// Asks the controller service to convert a legacy device (ConvertDevice: the first action's
    /// DeviceUid, UserId and target type in its first parameter); the reply is the migration status.
    /// </summary>
    public static Task<string> ConvertDeviceRequestAsync(DeviceActionMsg deviceActionMsg)
    {
        IpcMsg<DeviceActionMsg> mqMsg = new IpcMsg<DeviceActionMsg>((int)IpcMsgType.ConvertDevice)
        {
            Body = deviceActionMsg
        };

        return SendRpcMessageAsync("servicedistribution.request", JsonSerializer.Serialize(mqMsg));
    }

    /// <summary>
    /// To start import of devices for a controller via service distribution, passing the devices as json
    /// </summary>
    /// <param name="controllerId"></param>
    /// <param name="importDevicesJson"></param>
    /// <returns></returns>
    public static Task<string> ImportDevicesRequestAsync(int controllerId, string importDevicesJson)
    {
        // Reuses the GetDeviceConfiguration type. StartUid is an ImportDevices uid for the
        // controller, and EndUid carries the device JSON instead of an end uid.
        IpcMsg<RetrieveDeviceMsg> mqMsg = new IpcMsg<RetrieveDeviceMsg>((int)IpcMsgType.GetDeviceConfiguration);
        string importUid = UidHelper.BuildDeviceUid(DeviceType.ImportDevices, controllerId, 0);
        mqMsg.Body = new RetrieveDeviceMsg
        {
            StartUid = importUid,
            EndUid = importDevicesJson
        };

        return SendRpcMessageAsync("servicedistribution.request", JsonSerializer.Serialize(mqMsg));
    }
    #endregion

    #region Send Retrieve Configuration and Status (e.g. to refresh panel data)
    private static Task<string> RetrieveConfigRequestAsync(RetrieveDeviceMsg msg)
    {
        IpcMsg<RetrieveDeviceMsg> mqRetrieveRequestMsg = new IpcMsg<RetrieveDeviceMsg>((int)IpcMsgType.GetDeviceConfiguration)
        {
            Body = msg
        };

        return SendRpcMessageAsync("servicedistribution.request", JsonSerializer.Serialize(mqRetrieveRequestMsg));
    }

    /// <summary>
    /// endUid may be null, and is then serialized as a null field.
    /// </summary>
    public static Task<string> RetrieveConfigRequestAsync(string startUid, string? endUid = null)
    {
        return RetrieveConfigRequestAsync(new RetrieveDeviceMsg
        {
            StartUid = startUid,
            EndUid = endUid
        });
    }

    /// <summary>
    /// Polling status change and push to frontend thru notification service
    /// </summary>
    /// <param name="startUid"></param>
    /// <param name="endUid"></param>
    /// <returns></returns>
    public static Task<string> RecallStatusRequestAsync(string startUid, string? endUid = null)
    {
        RetrieveDeviceMsg msg = new RetrieveDeviceMsg
        {
            StartUid = startUid,
            EndUid = endUid
        };
        // Same body as a configuration retrieve; only the RecallDeviceStatus type differs.
        IpcMsg<RetrieveDeviceMsg> mqMsg = new IpcMsg<RetrieveDeviceMsg>((int)IpcMsgType.RecallDeviceStatus);
        mqMsg.Body = msg;

        return SendRpcMessageAsync("servicedistribution.request", JsonSerializer.Serialize(mqMsg));
    }
    #endregion

    #region Send Upgrade Firmware or Cancel Upgrade task indication to Panel

    private static async Task<string> UpgradeFirmwareAsync(FirmwareUpgardeMsg request)
    {
        string? retVal = null;

        // The target queue is looked up from the controller part of DeviceUid, so both upgrade and
        // cancel need a registered panel.
        string panelQueueName = await ServiceDistributionClient.GetPanelRegisteredInfoAsync(UidHelper.GetControllerId(request.DeviceUid));

        if (!String.IsNullOrEmpty(panelQueueName))
        {
            IpcMsg<FirmwareUpgardeMsg> mqUpgradeFirmwareMsg = new IpcMsg<FirmwareUpgardeMsg>((int)IpcMsgType.SendFirmware)
            {
                Body = request
            };

            retVal = await SendRequestMessageAsync(panelQueueName, JsonSerializer.Serialize(mqUpgradeFirmwareMsg), "quadavan.default");
        }

        return retVal;
    }

    public static Task<string> UpgradeFirmwareAsync(string uid, string b64Content)
    {
        return UpgradeFirmwareAsync(new FirmwareUpgardeMsg
        {
            FirmwareCommand = FirmwareCommand.UpgradeFirmware,
            DeviceUid = uid,
            FirmwareContentBase64 = b64Content
        });
    }

    public static Task<string> CancelFirmwareUpgradeAsync(string uid)
    {
        // A cancel carries no firmware content.
        return UpgradeFirmwareAsync(new FirmwareUpgardeMsg
        {
            FirmwareCommand = FirmwareCommand.CancelTask,
            DeviceUid = uid,
            FirmwareContentBase64 = null
        });
    }
    #endregion

    #region Send command to panels
    public static Task<string> SendControlActionAsync(ControlCommand command, string uid, IList<ActionParameter>? actionParameters = null)
    {
        // No queue name is passed, so this overload always looks up the panel's registered queue.
        return SendControlActionAsync(new DeviceCommandAction
        {
            ControlCommand = command,   
            DeviceUid = uid,
            ExtraParameters = actionParameters
        });
    }

    public static Task<string> SendConfigRequestAsync(SendConfigMsg msg)
    {
        IpcMsg<SendConfigMsg> mqUpdateConfigRequestMsg = new IpcMsg<SendConfigMsg>((int)IpcMsgType.SendDeviceConfig);
        mqUpdateConfigRequestMsg.Body = msg;

        return SendRpcMessageAsync("servicedistribution.request", JsonSerializer.Serialize(mqUpdateConfigRequestMsg));
    }

    public static Task<string> SendMultipleConfigRequestAsync(IList<SendConfigMsg> msgs)
    {
        IpcMsg<IList<SendConfigMsg>> mqUpdateConfigRequestMsg = new IpcMsg<IList<SendConfigMsg>>((int)IpcMsgType.SendMultipleDeviceConfig);
        mqUpdateConfigRequestMsg.Body = msgs;

        return SendRpcMessageAsync("servicedistribution.request", JsonSerializer.Serialize(mqUpdateConfigRequestMsg));
    }
    #endregion

    #region Start CommsWorker
    /// <summary>
    /// This is indirect way to publish a comms task. Service distribution will ensure this
    /// task is send to the proper CommsWorker.
    /// </summary>
    /// <param name="ipcMsgType"></param>
    /// <param name="body"></param>
    /// <returns></returns>
    public async static Task<string?> StartCommsWorkerAsync<TBody>(int controllerId, IpcMsgType ipcMsgType, TBody body, string? queueName = null)
    {
        string? retVal = null;
        // Unlike SendControlActionAsync, a non-null empty queueName skips the lookup and then
        // sends nothing.
        string queueNameString = queueName ?? await ServiceDistributionClient.GetPanelRegisteredInfoAsync(controllerId);

        if (!String.IsNullOrEmpty(queueNameString))
        {
            IpcMsg<TBody> mqMsg = new IpcMsg<TBody>((int)ipcMsgType);
            mqMsg.Body = body;

            retVal = await PanelCommsServiceClient.SendRequestMessageAsync(queueNameString, JsonSerializer.Serialize(mqMsg), "quadavan.default");            
        }

        return retVal;
    }

    /// <summary>
    /// To perform operations e.g., reset start on board controller
    /// This call will route to ServiceDistribution and then to one of the worker with chosen CommsProtocol.
    /// </summary>
    /// <param name="controllerId"></param>
    /// <returns>Response in string</returns>
    public static async Task<string?> StartActionWorkerAsync(int controllerId, string? queueName = null)
    {
        // Carries no command; the StartCommsWorker device uid is its only content.
        DeviceCommandAction action = new DeviceCommandAction
        {
            ControlCommand = ControlCommand.None,
            DeviceUid = UidHelper.BuildDeviceUid(DeviceType.StartCommsWorker, controllerId, 0)
        };
        return await StartCommsWorkerAsync(controllerId, IpcMsgType.SendDeviceAction, action, queueName);
    }

    /// <summary>
    /// To send request to send config to a panel.
    /// This call will route to ServiceDistribution and then to one of the worker with chosen CommsProtocol.
    /// </summary>
    /// <param name="controllerId"></param>
    /// <returns>Response in string</returns>
    public static async Task<string?> StartSendRequestWorkerAsync(int controllerId, string? queueName = null)
    {
        SendConfigMsg action = new SendConfigMsg
        {
            DeviceUid = UidHelper.BuildDeviceUid(DeviceType.StartCommsWorker, controllerId, 0)
        };

        return await StartCommsWorkerAsync(controllerId, IpcMsgType.SendDeviceConfig, action, queueName);
    }

    public static async Task<string?> StartRetrieveRequestWorkerAsync(int controllerId, string? queueName = null)
    {
        RetrieveDeviceMsg action = new RetrieveDeviceMsg
        {
            StartUid = UidHelper.BuildDeviceUid(DeviceType.StartCommsWorker, controllerId, 0),
        };

        return await StartCommsWorkerAsync(controllerId, IpcMsgType.RetrieveDeviceConfig, action, queueName);
    }
    #endregion

    #region IPC OBID Transfer with Comm Services
    /// <summary>
    /// Transfer OBID from comm services
    /// </summary>
    /// <param name="queueName">comm service's queue name</param>
    /// <param name="panelList"></param>
    /// <returns>string</returns>
    public async static Task<string?> TransferControllers(string queueName, IList<PanelData> panelList)
    {
        IpcMsg<IList<PanelData>> msg = new IpcMsg<IList<PanelData>>((int)IpcMsgType.TransferControllers);
        msg.Body = panelList;

        // queueName is used as given, with no registry lookup, so it must name a comm service
        // queue.
        string? retVal = await CommonServiceClient.SendRequestMessageAsync(queueName, JsonSerializer.Serialize(msg), "quadavan.default");
        return retVal;
    }
    #endregion

    #region IPC Change Controller Online states
    /// <summary>
    /// Set controllers's online status
    /// </summary>
    /// <param name="queueName">comm service's queue name</param>
    /// <returns>string</returns>
    public async static Task<string?> SetControllersOnlineStateAsync(string queueName, int? tenantId)
    {
        // A null tenantId is serialized as a JSON null body.
        IpcMsg<int?> msg = new IpcMsg<int?>((int)IpcMsgType.SetControllersOnlineState);
        msg.Body = tenantId;

        string? retVal = await CommonServiceClient.SendRequestMessageAsync(queueName, JsonSerializer.Serialize(msg), "quadavan.default");
        return retVal;
    }
    #endregion

    #region IPA for communication services to drive the front end import and retrieve devices progress bar
    /// <summary>
    /// Unregister retrieve in progress for a keyTask
    /// </summary>
    /// <param name="keyTask" - the key task id></param>
    /// <returns></returns>
    public static Task<ErrorCode> UnregisterRetrieveInProgress(string keyTask)
    {
        return RetrieveInProgress(keyTask, InProgressCommand.Unregister);
    }

    /// <summary>
    /// Register retrieve in progress for a keyTask
    /// </summary>
    /// <param name="keyTask - the key task id"></param>
    /// <returns></returns>
    public static Task<ErrorCode> RegisterRetrieveInProgress(string keyTask)
    {
        return RetrieveInProgress(keyTask, InProgressCommand.Register);
    }

    private async static Task<ErrorCode> RetrieveInProgress(string keyTask, InProgressCommand inProgressCommand)
    {
        IpcMsg<InProgressMsg> mqMsg = new IpcMsg<InProgressMsg>((int)IpcMsgType.InProgressRetrieveDevices);
        mqMsg.Body = new InProgressMsg { KeyTask = keyTask, Command = inProgressCommand };

        string response = await SendRpcMessageAsync("servicedistribution.request", JsonSerializer.Serialize(mqMsg));

        // A blank reply counts as NoError. Otherwise the reply must be MsgHeader JSON, and
        // malformed text makes Deserialize throw JsonException. An unlisted ReturnError number
        // becomes an undefined ErrorCode value rather than failing.
        if (!String.IsNullOrWhiteSpace(response))
        {
            MsgHeader header = JsonSerializer.Deserialize<MsgHeader>(response)!;
            return (ErrorCode)header.ReturnError;
        }
        else
        {
            return ErrorCode.NoError;
        }

    }
    #endregion
}
