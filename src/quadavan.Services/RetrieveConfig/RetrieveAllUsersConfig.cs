/*
 * Retrieves user-related configuration: holidays, timezones, area groups, cardholders, card codes,
 * keypads and optionally mobile credentials. It sends ranged retrieve requests whose upper limits
 * depend on whether the panel is a NAC model. Subclasses reuse RetrieveConfigAsync and
 * RetrieveTimezoneAndHolidayConfigAsync.
 */
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.RetrieveConfig
{
	[Config(DeviceType.All_Users)]
	class RetrieveAllUsersConfig : RetrieveCommonSingleConfig
	{
		public RetrieveAllUsersConfig(ICommsConnection commsConnection) : base(commsConnection)
		{
		}

		/// <summary>
		/// Requests records min to max only when the controller model supports the type; an
		/// unsupported type is skipped silently. It returns Success either way and never looks at
		/// the request's outcome.
		/// </summary>
		protected async Task<ErrorCode> RetrieveConfigAsync(DeviceType deviceType, int min, int max)
		{
			if (TcUtility.IsSupportedConfig(_controllerData.Model, deviceType))
			{
				await PanelCommsServiceClient.RetrieveConfigRequestAsync(UidHelper.BuildDeviceUid(deviceType, _controllerData.Id, min), UidHelper.BuildDeviceUid(deviceType, _controllerData.Id, max));
			}
			return ErrorCode.Success;
		}

		public override async Task<ErrorCode> ExecuteCommandAsync()
		{
			int option = UidHelper.GetDeviceNumber(_msg.StartUid);
			await RetrieveTimezoneAndHolidayConfigAsync();
			await RetrieveConfigAsync(DeviceType.AreaGroup, 1, 255);
			await RetrieveConfigAsync(DeviceType.Cardholder, 1, 255);
			// NAC models get larger limits, for example 10000 card codes instead of 255.
			int maxCardCodes = (TcUtility.IsNACModel(_controllerData.Model) ? 10000 : 255);
			await RetrieveConfigAsync(DeviceType.CardCode, 1, maxCardCodes);
			int maxKeypads = (TcUtility.IsNACModel(_controllerData.Model) ? 1000 : 128);
			await RetrieveConfigAsync(DeviceType.Keypad, 1, maxKeypads);
			// option is the device number of StartUid; 0 or 2 adds mobile credentials, up to
			// 250000 on NAC models and 65535 otherwise.
			if (option == 2 || option == 0)
			{
				int maxMobileCredentials = (TcUtility.IsNACModel(_controllerData.Model) ? 250000 : 65535);
				return await RetrieveConfigAsync(DeviceType.MobileMomBLE, 1, maxMobileCredentials);
			}
			return ErrorCode.Success;
		}

		protected async Task RetrieveTimezoneAndHolidayConfigAsync()
		{
			int maxHolidays = (TcUtility.IsNACModel(_controllerData.Model) ? 2000 : 63);
			await RetrieveConfigAsync(DeviceType.Holiday, 1, maxHolidays);
			int maxTimezones = (TcUtility.IsNACModel(_controllerData.Model) ? 100 : 24);
			await RetrieveConfigAsync(DeviceType.Timezone, 1, maxTimezones);
		}

		/// <summary>
		/// Returns a completed task without raising any event, both for this type and for
		/// subclasses that do not override it again.
		/// </summary>
		protected override Task RaiseRetrievingEventAsync(EventCode eventCode = EventCode.RetrieveAllUsersInProgres, string reason = null)
		{
			return Task.CompletedTask;
		}
	}
}
