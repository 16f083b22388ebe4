using System.Text.Json;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.ServiceCore.Api
{
    /// <summary>
    /// Cardholder service request to comms service
    /// </summary>
    public class CardHolderServiceClient
    {
        /// <summary>
        /// Send AllUser configuration to controller (add command is predefined)
        /// </summary>
        /// <param name="controllerId"></param>
        /// <returns></returns>
        public static Task<string> SendAllUsersConfigRequestAsync(int controllerId) =>
        PanelCommsServiceClient.SendConfigRequestAsync(new SendConfigMsg()
        {
            DeviceUid = UidHelper.BuildDeviceUid(DeviceType.AllUsersConfig, controllerId, 0),
            ConfigCommand = ConfigCommand.Add
        });

        /// <summary>
        /// Send delete user record to controller
        /// </summary>
        /// <param name="controllerId"></param>
        /// <param name="userNo"></param>
        /// <returns></returns>
        public static Task<string> DeleteUserRequestAsync(int controllerId, int userNo) =>
            PanelCommsServiceClient.SendConfigRequestAsync(new SendConfigMsg()
            {
                DeviceUid = UidHelper.BuildDeviceUid(DeviceType.PanelUserConfig, controllerId, userNo),
                ConfigCommand = ConfigCommand.Delete
            });

        /// <summary>
        /// Send delete normal user request (not panel user)
        /// </summary>
        /// <param name="cardholderId"></param>
        /// <returns></returns>
        public static Task<string> DeleteUserRequestAsync(int cardholderId) =>
                    SendUserRequestAsync(cardholderId, ConfigCommand.Delete);

        /// <summary>
        /// Send normal user request (not panel user)
        /// </summary>
        /// <param name="cardholderId"></param>
        /// <param name="configCommand"></param>
        /// <returns></returns>
        public static Task<string> SendUserRequestAsync(int cardholderId, ConfigCommand configCommand) =>
        PanelCommsServiceClient.SendConfigRequestAsync(new SendConfigMsg()
        {
            DeviceUid = UidHelper.BuildDeviceUid(DeviceType.UmsUserConfig, 0, cardholderId),
            ConfigCommand = configCommand
        });

        /// <summary>
        /// Send normal user
        /// </summary>
        /// <param name="cardholderId"></param>
        /// <returns></returns>
        public static Task<string> SendUserConfigRequestAsync(int cardholderId) =>
        PanelCommsServiceClient.SendConfigRequestAsync(new SendConfigMsg()
        {
            DeviceUid = UidHelper.BuildDeviceUid(DeviceType.UmsUserConfig, 0, cardholderId),
            ConfigCommand = ConfigCommand.Add
        });

        /// <summary>
        /// Send user (send/delete/add) to mellalio
        /// </summary>
        /// <param name="uid"></param>
        /// <param name="configCommand"></param>
        /// <returns></returns>
        public static Task<string> UpdateMellalioConfigRequestAsync(string uid,
                    ConfigCommand configCommand) =>
        PanelCommsServiceClient.SendConfigRequestAsync(new SendConfigMsg()
        {
            DeviceUid = uid,
            ConfigCommand = configCommand
        });
    }
}
