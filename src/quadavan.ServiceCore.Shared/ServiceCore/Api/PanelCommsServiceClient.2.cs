/*
 * Sends panel-communication requests as JSON-serialized IpcMsg envelopes to one of two kinds of
 * destination. Fixed-route calls (device action requests, imports, config retrieve and send,
 * status recall, in-progress registration) go to the distribution queue constant. Per-controller
 * calls (raw data, firmware, worker starts, and control actions when no queue is given) first get
 * a controller id from a UID, then ask ServiceDistributionClient which queue that panel is
 * registered on. When no queue comes back, they send nothing and return null. Most public
 * overloads only build a message object and delegate to a private or generic sender. Replies come
 * back as raw strings, except for the in-progress calls, which decode an ErrorCode.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.ServiceCore.Api
{
    public class PanelCommsServiceClient : CommonServiceClient
    {
        /// <summary>
        /// Default destination for requests that are not routed to a specific panel's registered
        /// queue.
        /// </summary>
        private const string ServiceDistributionQueueName = "quadavan.ServiceDistribution";

        public static async Task<string> SendDataAsync(string panelUid, string payload)
        {
            string result = null;
            int controllerId = UidHelper.GetControllerId(panelUid);
            // The lookup result is the queue that the panel's comms handler listens on; a null or
            // empty result means the panel is not registered, and the method then returns null.
            string queueName = await ServiceDistributionClient.GetPanelRegisteredInfoAsync(controllerId);

            if (!string.IsNullOrEmpty(queueName))
            {
                IpcMsg<CommsMsg> mqMsg = new(IpcMsgType.SendCommsData) { Body = new CommsMsg { ControllerId = controllerId, Payload = payload } };

                string json = JsonSerializer.Serialize(mqMsg);

                result = await SendRequestMessageAsync(queueName, json);
            }

            return result;
        }

        /// <summary>
        /// A non-empty queueName skips the lookup. Null or empty falls back to resolving the queue
        /// from the controller id in DeviceUid, and whether the command is Enable is passed to that
        /// lookup as its second argument.
        /// </summary>
        public static async Task<string> SendControlActionAsync(DeviceCommandAction msg, string queueName = null)
        {
            string result = null;
            string comqueue = queueName ;
            if (string.IsNullOrEmpty(comqueue))
            {
                int controllerId = UidHelper.GetControllerId(msg.DeviceUid);
                bool isEnableCmd = msg.ControlCommand == ControlCommand.Enable;
                comqueue = await ServiceDistributionClient.GetPanelRegisteredInfoAsync(controllerId, isEnableCmd);
            }
            if (!string.IsNullOrEmpty(comqueue))
            {
                IpcMsgType ipcMsgType = IpcMsgType.SendDeviceAction;
                // Commands that ControlHelper classes as controller commands are tagged
                // SendControllerAction; all others keep SendDeviceAction, so the receiver can tell
                // panel-level actions from device-level ones.
                if (ControlHelper.IsControllerCommands(msg.ControlCommand))
                {
                    ipcMsgType = IpcMsgType.SendControllerAction;
                }
                IpcMsg<DeviceCommandAction> mqMsg = new(ipcMsgType) { Body = msg };

                string json = JsonSerializer.Serialize(mqMsg);

                result = await SendRequestMessageAsync(comqueue, json);
            }

            return result;
        }

        /// <summary>
        /// Only the first action decides the special handling, so Actions must hold at least one
        /// entry. A controller Disable raises a status event and still sends the request. A
        /// controller service-mode change is handled here as an event and never sent. Everything
        /// else is sent to the distribution queue.
        /// </summary>
        public static async Task<string> DeviceActionRequestAsync(DeviceActionMsg deviceActionMsg)
        {
            IpcMsg<DeviceActionMsg> mqMsg = new(IpcMsgType.DeviceActionReq) { Body = deviceActionMsg };
            ControlCommand command = deviceActionMsg.Actions[0].ControlCommand;
            DeviceType deviceType = UidHelper.GetDeviceType(deviceActionMsg.Actions[0].DeviceUid);

            if (deviceType == DeviceType.Controller)
            {
                int controllerId = deviceActionMsg.ControllerId;

                // This branch updates the controller status and then drops through to the send
                // below.
                if (command == ControlCommand.Disable)
                {
                    //back to doing this way because we can't trust COM service to send report back
                    await EventServiceClient.UpdateControllerStatusEvent(controllerId, EventCode.Disabled);
                }
                else if (command == ControlCommand.ActivateServiceMode || command == ControlCommand.DeactivateServiceMode)
                {
                    EventCode eventCode = command == ControlCommand.ActivateServiceMode ? EventCode.InServiceMode : EventCode.OutServiceMode;
                    // The duration comes from the first action's extra parameters and may be null
                    // when absent or unparseable.
                    int? duration = ControlHelper.ParseParameterNumber(deviceActionMsg.Actions[0].ExtraParameters, ActionParameterType.Duration);
                    // For example, ActivateServiceMode with duration 30 queues InServiceMode,
                    // while duration 0 or null queues nothing. DeactivateServiceMode always queues
                    // OutServiceMode, whatever the duration.
                    if (eventCode == EventCode.OutServiceMode || (duration.HasValue && duration > 0))
                    {
                        // The event uses a controller-type UID built from controllerId, carries
                        // the duration in DeviceAddress, and is queued at StatusChanged priority.
                        await EventServiceClient.AddEventToQueue(new EventCosInfo
                        {
                            DeviceUid = UidHelper.BuildDeviceUid(DeviceType.Controller, 0, controllerId),
                            EventCode = eventCode,
                            ControllerId = controllerId,
                            DeviceAddress = duration,
                            EventInfoData = new EventInfoData()
                        }, RawEventPriority.StatusChanged);
                    }
                    // Service-mode requests return an empty string rather than null, whether or
                    // not an event was queued.
                    return string.Empty;
                }
            }

            string json = JsonSerializer.Serialize(mqMsg);

            return await SendRequestMessageAsync(ServiceDistributionQueueName, json);
        }

        public static Task<string> ImportDevicesRequestAsync(ImportDevicesMsg importDevicesMsg)
        {
            IpcMsg<ImportDevicesMsg> mqMsg = new(IpcMsgType.ImportDevices);
            mqMsg.Body = importDevicesMsg;

            string json = JsonSerializer.Serialize(mqMsg);

            return SendRequestMessageAsync(ServiceDistributionQueueName, json);
        }

        public static Task<string> ImportDevicesRequestAsync(int controllerId, string importDevicesJson)
        {
            // This overload sends a RetrieveDeviceConfig message. The start UID uses the
            // ImportDevices device type, and the import JSON is carried in the EndUid field.
            IpcMsg<RetrieveDeviceMsg> mqMsg = new(IpcMsgType.RetrieveDeviceConfig);

            string startUid = UidHelper.BuildDeviceUid(DeviceType.ImportDevices, controllerId, 0);

            // Set start uid
            mqMsg.Body = new RetrieveDeviceMsg { StartUid = startUid, EndUid = importDevicesJson };

            string json = JsonSerializer.Serialize(mqMsg);

            return SendRequestMessageAsync(ServiceDistributionQueueName, json);
        }
        /// <summary>
        /// Private sender shared by the public RetrieveConfigRequestAsync overload, which only
        /// builds the message.
        /// </summary>
        private static Task<string> RetrieveConfigRequestAsync(RetrieveDeviceMsg msg)
        {
            IpcMsg<RetrieveDeviceMsg> mqMsg = new(IpcMsgType.RetrieveDeviceConfig);
            mqMsg.Body = msg;

            string json = JsonSerializer.Serialize(mqMsg);

            return SendRequestMessageAsync(ServiceDistributionQueueName, json);
        }



        public static Task<string> RetrieveConfigRequestAsync(string startUid, string endUid = null)
        {
            return RetrieveConfigRequestAsync(new RetrieveDeviceMsg
            {
                StartUid = startUid,
                EndUid = endUid
            });
        }

        public static Task<string> RecallStatusRequestAsync(string startUid, string endUid = null)
        {
            RetrieveDeviceMsg msg = new()
            {
                StartUid = startUid,
                EndUid = endUid
            };

            // Same message shape as config retrieval, but tagged RetrieveDeviceStatus.
            IpcMsg<RetrieveDeviceMsg> mqMsg = new(IpcMsgType.RetrieveDeviceStatus);
            mqMsg.Body = msg;

            string json = JsonSerializer.Serialize(mqMsg);

            return SendRequestMessageAsync(ServiceDistributionQueueName, json);
        }

        /// <summary>
        /// Shared by the firmware upgrade and cancel calls. It resolves the panel's queue from the
        /// controller id in DeviceUid and returns null without sending when the panel is not
        /// registered.
        /// </summary>
        private static async Task<string> UpgradeFirmwareAsync(FirmwareUpgardeMsg request)
        {
            string result = null;
            int controllerId = UidHelper.GetControllerId(request.DeviceUid);
            string queueName = await ServiceDistributionClient.GetPanelRegisteredInfoAsync(controllerId);

            if (!string.IsNullOrEmpty(queueName))
            {
                IpcMsg<FirmwareUpgardeMsg> mqMsg = new(IpcMsgType.FirmwareUpgrade);
                mqMsg.Body = request;

                string json = JsonSerializer.Serialize(mqMsg);
                result = await SendRequestMessageAsync(queueName, json);
            }

            return result;
        }

        public static Task<string> UpgradeFirmwareAsync(string uid, string b64Content)
        {
            FirmwareUpgardeMsg msg = new()
            {
                FirmwareCommand = FirmwareCommand.UpgradeFirmware,
                DeviceUid = uid,
                FirmwareContentBase64 = b64Content
            };
            return UpgradeFirmwareAsync(msg);
        }

        public static Task<string> CancelFirmwareUpgradeAsync(string uid)
        {
            // A cancel carries no firmware content; only the command and target UID matter.
            FirmwareUpgardeMsg msg = new()
            {
                FirmwareCommand = FirmwareCommand.CancelTask,
                DeviceUid = uid,
                FirmwareContentBase64 = null
            };
            return UpgradeFirmwareAsync(msg);
        }


        /// <summary>
        /// Send generic IO control action
        /// </summary>
        public static Task<string> SendControlActionAsync(ControlCommand command, string uid, IList<ActionParameter> actionParameters = null)
        {
            // No queue name is passed, so the target queue is always resolved from the UID's
            // controller id.
            return SendControlActionAsync(new DeviceCommandAction
            {
                ControlCommand = command,
                DeviceUid = uid,
                ExtraParameters = actionParameters
            });
        }

        public static Task<string> SendConfigRequestAsync(SendConfigMsg msg)
        {
            IpcMsg<SendConfigMsg> mqMsg = new(IpcMsgType.SendDeviceConfig);
            mqMsg.Body = msg;

            string json = JsonSerializer.Serialize(mqMsg);

            return SendRequestMessageAsync(ServiceDistributionQueueName, json);
        }

        public static Task<string> SendMultipleConfigRequestAsync(IList<SendConfigMsg> msgs)
        {
            IpcMsg<IList<SendConfigMsg>> mqMsg = new(IpcMsgType.SendMultipleDeviceConfig);
            mqMsg.Body = msgs;

            string json = JsonSerializer.Serialize(mqMsg);

            return SendRequestMessageAsync(ServiceDistributionQueueName, json);
        }

        /// <summary>
        /// Generic sender for the worker-start calls. The ?? operator replaces only a null
        /// queueName, so an empty string skips the lookup, fails the emptiness check and returns
        /// null without sending. This differs from SendControlActionAsync, which treats empty as
        /// absent.
        /// </summary>
        public static async Task<string> StartCommsWorkerAsync<TBody>(int controllerId, IpcMsgType ipcMsgType, TBody body, string queueName = null)
        {
            string result = null;

            string targetQueue = queueName ?? (await ServiceDistributionClient.GetPanelRegisteredInfoAsync(controllerId));
            if (!string.IsNullOrEmpty(targetQueue))
            {
                IpcMsg<TBody> mqMsg = new(ipcMsgType);
                mqMsg.Body = body;

                string json = JsonSerializer.Serialize(mqMsg);

                result = await SendRequestMessageAsync(targetQueue, json);
            }

            return result;
        }

        public static async Task<string> StartActionWorkerAsync(int controllerId, string queueName = null)
        {
            // Worker starts send a UID built with the StartCommsWorker device type and command
            // None instead of a real device action. Each of the three start methods uses a
            // different IpcMsgType.
            DeviceCommandAction actionMsg = new()
            {
                ControlCommand = ControlCommand.None,
                DeviceUid = UidHelper.BuildDeviceUid(DeviceType.StartCommsWorker, controllerId)
            };

            return await StartCommsWorkerAsync(controllerId, IpcMsgType.SendDeviceAction, actionMsg, queueName);
        }

        public static async Task<string> StartSendRequestWorkerAsync(int controllerId, string queueName = null)
        {
            SendConfigMsg msg = new()
            {
                DeviceUid = UidHelper.BuildDeviceUid(DeviceType.StartCommsWorker, controllerId)
            };

            return await StartCommsWorkerAsync(controllerId, IpcMsgType.SendDeviceConfig, msg, queueName);
        }

        public static async Task<string> StartRetrieveRequestWorkerAsync(int controllerId, string queueName = null)
        {
            RetrieveDeviceMsg retrieveMsg = new RetrieveDeviceMsg
            {
                StartUid = UidHelper.BuildDeviceUid(DeviceType.StartCommsWorker, controllerId)
            };

            return await StartCommsWorkerAsync(controllerId, IpcMsgType.RetrieveDeviceConfig, retrieveMsg, queueName);
        }

        /// <summary>
        /// The caller supplies the target queue; no registration lookup is done.
        /// </summary>
        public static async Task<string> TransferControllers(string queueName, IList<PanelData> panelList)
        {
            IpcMsg<IList<PanelData>> mqMsg = new(IpcMsgType.TransferControllerMsg);
            mqMsg.Body = panelList;

            string json = JsonSerializer.Serialize(mqMsg);
            return await SendRequestMessageAsync(queueName, json);
        }

        /// <summary>
        /// A null tenantId is sent as a JSON null Body.
        /// </summary>
        public static async Task<string> SetControllersOnlineStateAsync(string queueName, int? tenantId)
        {
            IpcMsg<int?> mqMsg = new(IpcMsgType.SetControllerOnlineStateMsg);
            mqMsg.Body = tenantId;

            string json = JsonSerializer.Serialize(mqMsg);
            return await SendRequestMessageAsync(queueName, json);
        }

        public static Task<ErrorCode> UnregisterRetrieveInProgress(string keyTask)
        {
            return RetrieveInProgress(keyTask, InProgressCommand.Unregister);
        }

        public static Task<ErrorCode> RegisterRetrieveInProgress(string keyTask)
        {
            return RetrieveInProgress(keyTask, InProgressCommand.Register);
        }
        /// <summary>
        /// Register and Unregister share this one message type and differ only in the Command
        /// field.
        /// </summary>
        private static async Task<ErrorCode> RetrieveInProgress(string keyTask, InProgressCommand inProgressCommand)
        {
            IpcMsg<InProgressMsg> mqMsg = new(IpcMsgType.RetrieveInProgress) 
            { 
                Body = new() { KeyTask = keyTask, Command = inProgressCommand } 
            };
            string json = JsonSerializer.Serialize(mqMsg);

            string result = await SendRequestMessageAsync(ServiceDistributionQueueName, json);
            // A null, empty or whitespace reply is treated as success (NoError).
            if (!string.IsNullOrWhiteSpace(result))
            {
                MsgHeader msg = JsonSerializer.Deserialize<MsgHeader>(result);
                // A non-blank reply must deserialize as a MsgHeader; its numeric ReturnError is
                // cast directly to ErrorCode.
                return (ErrorCode)msg.ReturnError;
            }

            return ErrorCode.NoError;
        }
    }
}
