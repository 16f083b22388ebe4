/*
 * Retrieves a whole panel's configuration for both the AllPanel and AllPanelAndUsers device types.
 * ExecuteCommandAsync sends one ranged retrieve request per device type through the inherited
 * RetrieveConfigAsync. It adds NetAXs123-only types and per-DGP graphical info, then calls the
 * base users retrieval, so users are fetched in both cases. Only an AllPanelAndUsers request first
 * raises an in-progress controller event, and the method reports success whatever the requests
 * returned.
 */
using System.Threading.Tasks;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.RetrieveConfig
{
	[Config(DeviceType.AllPanel)]
	[Config(DeviceType.AllPanelAndUsers)]
	class RetrieveAllPanelConfig : RetrieveAllUsersConfig
	{
		public RetrieveAllPanelConfig(ICommsConnection commsConnection) : base(commsConnection)
		{
		}

		/// <summary>
		/// Sends one request per DGP number from 1 to 28 except 13 to 16, which makes 24 requests,
		/// each for records min to max of that DGP. Unlike RetrieveConfigAsync, it does not check
		/// whether the model supports the type, and it always returns true.
		/// </summary>
		async Task<bool> RetrieveDgpMacroConfigAsync(DeviceType deviceType, int min, int max)
        {
            List<int> exludeDGPs = new List<int> { 13, 14, 15, 16 };
            for (int i = 1; i <= 28; i++)
            {
                if (!exludeDGPs.Contains(i))
                    await RetrieveDgpMacroDataAsync(deviceType, i, min, max);
            }

            return true;
        }

        async Task UpdateControllerStatusEvent(EventCode eventCode, string reason = null)
        {
            // The controller UID is built with 0 in the controller position and this controller's
            // Id as the device number.
            string deviceUid = UidHelper.BuildDeviceUid(DeviceType.Controller, 0, _controllerData.Id);
            EventCosInfo eventInfo = new EventCosInfo();
            eventInfo.DeviceUid = deviceUid;
            eventInfo.EventCode = eventCode;
            eventInfo.ControllerId = _controllerData.Id;
            eventInfo.RegionId = _controllerData.RegionId;
            eventInfo.EventInfoData = new EventInfoData();
            eventInfo.EventInfoData.OtherInfo = reason;
            // The optional reason travels in OtherInfo, and the event is raised under the Config
            // category.
            await EventServiceClient.RaiseEventAsync(eventInfo, (byte?)EventCategory.Config);
        }

        public override async Task<ErrorCode> ExecuteCommandAsync()
		{
			int option = UidHelper.GetDeviceNumber(_msg.StartUid);
			// The device type of StartUid, not its device number, decides whether the in-progress
			// event is raised.
			if(UidHelper.GetDeviceType(_msg.StartUid) == DeviceType.AllPanelAndUsers) 
			{
                await UpdateControllerStatusEvent(EventCode.RetrieveAllPanelAndUsersInProgress);
            }

			await RetrieveConfigAsync(DeviceType.Door, 1, 32);
			await RetrieveConfigAsync(DeviceType.Area, 1, 99);
			await RetrieveConfigAsync(DeviceType.Input, 1, 1008);
			await RetrieveConfigAsync(DeviceType.Output, 1, 512);
            await RetrieveConfigAsync(DeviceType.LiftCar, 1, 128);
            await RetrieveConfigAsync(DeviceType.CustomOutput, 1, 100);
			await RetrieveConfigAsync(DeviceType.Maccessor, 1, 3);
			await RetrieveConfigAsync(DeviceType.Reader, 1, 10);
            // Holidays and timezones are requested here and again by base.ExecuteCommandAsync
            // below.
            await RetrieveTimezoneAndHolidayConfigAsync();
			await RetrieveConfigAsync(DeviceType.AreaLink, 1, 99);
			await RetrieveConfigAsync(DeviceType.AutoAccessSecure, 1, 16);
			await RetrieveConfigAsync(DeviceType.FireZone, 1, 32);
			await RetrieveConfigAsync(DeviceType.Tenantzone, 1, 8);
			await RetrieveConfigAsync(DeviceType.UDF, 1, 255);
			await RetrieveConfigAsync(DeviceType.CustomFlag, 1, 1);
			await RetrieveConfigAsync(DeviceType.CamFeatureLabel, 1, 32);
			await RetrieveConfigAsync(DeviceType.Camversion, 1, 48);
			await RetrieveDgpMacroConfigAsync(DeviceType.GraphicalDgpInfo, 1, 48);

			if (_controllerData.Model == PanelModel.NetAXs123)
			{
				await RetrieveConfigAsync(DeviceType.Mamrelay, 1, 3);
				await RetrieveConfigAsync(DeviceType.Mreader, 1, 120);
				await RetrieveConfigAsync(DeviceType.MonitorPoint, 1, 8);
				await RetrieveConfigAsync(DeviceType.SystemConfigurationNetaxs123, 1, 254);
				// A range of 0 to 0 requests the single record numbered 0, as used for all the
				// card format types.
				await RetrieveConfigAsync(DeviceType.WiegandCardFormat26NetAxs123, 0, 0);
			}
            await RetrieveConfigAsync(DeviceType.WiegandCardFormat26_65535cph, 0, 0);
            await RetrieveConfigAsync(DeviceType.WiegandCardFormat26_255cph, 0, 0);
            await RetrieveConfigAsync(DeviceType.WiegandCardFormat30_65535cph, 0, 0);
            await RetrieveConfigAsync(DeviceType.WiegandCardFormat30_255cph, 0, 0);
            await RetrieveConfigAsync(DeviceType.WiegandCardFormat32_65535cph, 0, 0);
            await RetrieveConfigAsync(DeviceType.WiegandCardFormat32_255cph, 0, 0);
            await RetrieveConfigAsync(DeviceType.WiegandCardFormat34, 0, 0);
            await RetrieveConfigAsync(DeviceType.WiegandCardFormat37_65535cph, 0, 0);
            await RetrieveConfigAsync(DeviceType.WiegandCardFormat37_255cph, 0, 0);
            await RetrieveConfigAsync(DeviceType.FormatSelectionReader, 0, 0);


            // The base users retrieval reads the device number of the same StartUid, so mobile
            // credentials are fetched only when that number is 0 or 2. Its return code is
            // discarded.
            await base.ExecuteCommandAsync();

			return ErrorCode.Success;
		}

        private async Task<bool> RetrieveDgpMacroDataAsync(DeviceType deviceType, int dgpNo, int min, int max)
        {
            // Both UIDs use the four-part form that includes the DGP number, unlike the UIDs built
            // by RetrieveConfigAsync.
            await PanelCommsServiceClient.RetrieveConfigRequestAsync(UidHelper.BuildDeviceUid(deviceType, _controllerData.Id, dgpNo, min), UidHelper.BuildDeviceUid(deviceType, _controllerData.Id, dgpNo, max));
			return true;
        }
    }
}
