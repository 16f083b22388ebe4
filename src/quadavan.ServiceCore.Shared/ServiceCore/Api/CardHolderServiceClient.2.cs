/*
 * Builds panel configuration requests for users and returns the string result of
 * PanelCommsServiceClient.SendConfigRequestAsync unchanged. Each method fills a SendConfigMsg with
 * a device UID and a ConfigCommand. The UID comes from UidHelper.BuildDeviceUid with a type, a
 * controller id and a number, unless a prebuilt UID is passed in. This class does not derive from
 * CommonServiceClient.
 */
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.ServiceCore.Api
{
    public class CardHolderServiceClient
    {
        public static Task<string> SendAllUsersConfigRequestAsync(int controllerId)
        {
            SendConfigMsg sendConfigMsg = new SendConfigMsg();
            // The number argument is fixed at 0, so only the controller id varies for this
            // request.
            sendConfigMsg.DeviceUid = UidHelper.BuildDeviceUid(DeviceType.AllUsersConfig, controllerId, 0);
            sendConfigMsg.ConfigCommand = ConfigCommand.Add;
            return PanelCommsServiceClient.SendConfigRequestAsync(sendConfigMsg);
        }

        public static Task<string> DeleteUserRequestAsync(int controllerId, int userNo)
        {
            SendConfigMsg sendConfigMsg = new SendConfigMsg();
            sendConfigMsg.DeviceUid = UidHelper.BuildDeviceUid(DeviceType.PanelUserConfig, controllerId, userNo);
            sendConfigMsg.ConfigCommand = ConfigCommand.Delete;
            return PanelCommsServiceClient.SendConfigRequestAsync(sendConfigMsg);
        }

        /// <summary>
        /// This overload is picked by argument count over the controller/user one, and it addresses
        /// a cardholder UID instead.
        /// </summary>
        public static Task<string> DeleteUserRequestAsync(int cardholderId)
        {
            return SendUserRequestAsync(cardholderId, ConfigCommand.Delete);
        }

        public static Task<string> SendUserRequestAsync(int cardholderId, ConfigCommand configCommand)
        {
            SendConfigMsg sendConfigMsg = new SendConfigMsg();
            // The controller id is fixed at 0 for cardholder UIDs. SendUserConfigRequestAsync
            // builds the identical message with Add.
            sendConfigMsg.DeviceUid = UidHelper.BuildDeviceUid(DeviceType.UmsUserConfig, 0, cardholderId);
            sendConfigMsg.ConfigCommand = configCommand;
            return PanelCommsServiceClient.SendConfigRequestAsync(sendConfigMsg);
        }

        public static Task<string> SendUserConfigRequestAsync(int cardholderId)
        {
            SendConfigMsg sendConfigMsg = new SendConfigMsg();
            sendConfigMsg.DeviceUid = UidHelper.BuildDeviceUid(DeviceType.UmsUserConfig, 0, cardholderId);
            sendConfigMsg.ConfigCommand = ConfigCommand.Add;
            return PanelCommsServiceClient.SendConfigRequestAsync(sendConfigMsg);
        }

        public static Task<string> UpdateMellalioConfigRequestAsync(string uid, ConfigCommand configCommand)
        {
            SendConfigMsg sendConfigMsg = new SendConfigMsg();
            // The UID is passed through as given, with no check on its content.
            sendConfigMsg.DeviceUid = uid;
            sendConfigMsg.ConfigCommand = configCommand;
            return PanelCommsServiceClient.SendConfigRequestAsync(sendConfigMsg);
        }
    }
}
