/*
 * Retrieves every configuration block of one NAC by running a fixed chain of per-type retrievers
 * over the same comms connection. The NAC is identified by the device number in the request's
 * StartUid. Each step creates a fresh retriever and gives it a RetrieveDeviceMsg whose UIDs
 * combine the step's device type, this controller's Id and that NAC number, then runs it. The
 * error code of each step decides whether the next one runs. The chain stops at the first step
 * whose code fails its guard and returns that code, otherwise the last step's code.
 */
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.RetrieveConfig
{
	[Config(DeviceType.AllNAC)]
	class RetrieveAllNacConfig : RetrieveCommonSingleConfig
	{
		public RetrieveAllNacConfig(ICommsConnection commsConnection):base(commsConnection)
		{
		}

		public override async Task<ErrorCode> ExecuteCommandAsync()
		{
			// The request's RetrieveLicense flag decides whether the license-status step is part
			// of the chain.
			return await ExecuteCommandHelper(_msg.RetrieveLicense);
		}

		/// <summary>
		/// The options, advanced, mode, optional license and input mapping steps continue only on
		/// ErrorCode.Success. Every later step continues on whatever
		/// ErrorCodeHelper.CheckErrorCodeAndContinue accepts, so a code that check tolerates still
		/// lets the nested steps run.
		/// </summary>
		private async Task<ErrorCode> ExecuteCommandHelper(bool QueryLicenseStatus)
		{
			// The NAC number comes from the incoming StartUid and is reused in every UID built
			// below, so all steps address the same NAC.
			int dgpNo = UidHelper.GetDeviceNumber(_msg.StartUid);
			RetrieveNacOptionsConfig retrieveNacOptionsConfig = new RetrieveNacOptionsConfig(_commsConnection);
			await retrieveNacOptionsConfig.SetParameterAsync(new RetrieveDeviceMsg
			{
				StartUid = UidHelper.BuildDeviceUid(DeviceType.NacOptions, _controllerData.Id, dgpNo)
			});
			ErrorCode e = await retrieveNacOptionsConfig.ExecuteCommandAsync();
			if (e == ErrorCode.Success)
			{
				// The variable declared as RetrieveNacOptionsConfig also holds the advanced, mode
				// and license retrievers, which compiles only because those types are assignable
				// to it.
				retrieveNacOptionsConfig = new RetrieveNacAdvancedConfig(_commsConnection);
				await retrieveNacOptionsConfig.SetParameterAsync(new RetrieveDeviceMsg
				{
					StartUid = UidHelper.BuildDeviceUid(DeviceType.NacAdvanced, _controllerData.Id, dgpNo)
				});
				e = await retrieveNacOptionsConfig.ExecuteCommandAsync();
			}
			if (e == ErrorCode.Success)
			{
				retrieveNacOptionsConfig = new RetrieveNacModeConfig(_commsConnection);
				await retrieveNacOptionsConfig.SetParameterAsync(new RetrieveDeviceMsg
				{
					StartUid = UidHelper.BuildDeviceUid(DeviceType.NacMode, _controllerData.Id, dgpNo)
				});
				e = await retrieveNacOptionsConfig.ExecuteCommandAsync();
			}
			// When QueryLicenseStatus is false this step is skipped and e still holds the mode
			// step's result.
			if (e == ErrorCode.Success && QueryLicenseStatus)
			{
                retrieveNacOptionsConfig = new RetrieveNacLicenseStatus(_commsConnection);
				await retrieveNacOptionsConfig.SetParameterAsync(new RetrieveDeviceMsg
				{
					StartUid = UidHelper.BuildDeviceUid(DeviceType.QueryNacLicenseStatus, _controllerData.Id, dgpNo)
				});
				e = await retrieveNacOptionsConfig.ExecuteCommandAsync();
            }
			if (e == ErrorCode.Success)
			{
				// Ranged steps set both StartUid and EndUid; here NacInput records 1 to 32 are
				// requested.
				RetrieveNacInputMappingConfig retrieveNacMapping = new RetrieveNacInputMappingConfig(_commsConnection);
				await retrieveNacMapping.SetParameterAsync(new RetrieveDeviceMsg
				{
					StartUid = UidHelper.BuildDeviceUid(DeviceType.NacInput, _controllerData.Id, dgpNo,1),
					EndUid = UidHelper.BuildDeviceUid(DeviceType.NacInput, _controllerData.Id, dgpNo, 32)
				});
				e = await retrieveNacMapping.ExecuteCommandAsync();
			}
			// From here the steps nest, so each runs only when every earlier nested step passed
			// the check. The ranges are outputs 1 to 16, schedules 1 to 100, remote alarm servers
			// 1 to 32, DGP masters 1 to 32, regions 1 to 16, and alarm and lift control levels 1
			// to 100 each.
			if (ErrorCodeHelper.CheckErrorCodeAndContinue(e))
			{
				RetrieveNacOutputMapping retrieveNacOutputMapping = new RetrieveNacOutputMapping(_commsConnection);
				await retrieveNacOutputMapping.SetParameterAsync(new RetrieveDeviceMsg
				{
					StartUid = UidHelper.BuildDeviceUid(DeviceType.NacOutput, _controllerData.Id, dgpNo, 1),
					EndUid = UidHelper.BuildDeviceUid(DeviceType.NacOutput, _controllerData.Id, dgpNo, 16)
				});
				e = await retrieveNacOutputMapping.ExecuteCommandAsync();
				if (ErrorCodeHelper.CheckErrorCodeAndContinue(e))
				{
					RetrieveNacScheduledAction retrieveNacScheduledAction = new RetrieveNacScheduledAction(_commsConnection);
					await retrieveNacScheduledAction.SetParameterAsync(new RetrieveDeviceMsg
					{
						StartUid = UidHelper.BuildDeviceUid(DeviceType.NacSchedule, _controllerData.Id, dgpNo, 1),
						EndUid = UidHelper.BuildDeviceUid(DeviceType.NacSchedule, _controllerData.Id, dgpNo, 100)
					});
					e = await retrieveNacScheduledAction.ExecuteCommandAsync();
					if (ErrorCodeHelper.CheckErrorCodeAndContinue(e))
					{
						RetrieveNacAssignedRasConfig retrieveNacAssignedRAS = new RetrieveNacAssignedRasConfig(_commsConnection);
						await retrieveNacAssignedRAS.SetParameterAsync(new RetrieveDeviceMsg
						{
							StartUid = UidHelper.BuildDeviceUid(DeviceType.RemoteAlarmServer, _controllerData.Id, dgpNo, 1),
							EndUid = UidHelper.BuildDeviceUid(DeviceType.RemoteAlarmServer, _controllerData.Id, dgpNo, 32)
						});
						e = await retrieveNacAssignedRAS.ExecuteCommandAsync();
						if (ErrorCodeHelper.CheckErrorCodeAndContinue(e))
						{
							RetrieveNacAssignedDgpConfig retrieveNacDgpMaster = new RetrieveNacAssignedDgpConfig(_commsConnection);
							await retrieveNacDgpMaster.SetParameterAsync(new RetrieveDeviceMsg
							{
								StartUid = UidHelper.BuildDeviceUid(DeviceType.DgpMaster, _controllerData.Id, dgpNo, 1),
								EndUid = UidHelper.BuildDeviceUid(DeviceType.DgpMaster, _controllerData.Id, dgpNo, 32)
							});
							e = await retrieveNacDgpMaster.ExecuteCommandAsync();
							if (ErrorCodeHelper.CheckErrorCodeAndContinue(e))
							{
								RetrieveNacRegionConfig retrieveNacRegion = new RetrieveNacRegionConfig(_commsConnection);
								await retrieveNacRegion.SetParameterAsync(new RetrieveDeviceMsg
								{
									StartUid = UidHelper.BuildDeviceUid(DeviceType.NacRegion, _controllerData.Id, dgpNo, 1),
									EndUid = UidHelper.BuildDeviceUid(DeviceType.NacRegion, _controllerData.Id, dgpNo, 16)
								});
								e = await retrieveNacRegion.ExecuteCommandAsync();
								if (ErrorCodeHelper.CheckErrorCodeAndContinue(e))
								{
									RetrieveNacAlarmControlLevelConfig retrieveNacAlarmControlLevelConfig = new RetrieveNacAlarmControlLevelConfig(_commsConnection);
									await retrieveNacAlarmControlLevelConfig.SetParameterAsync(new RetrieveDeviceMsg
									{
										StartUid = UidHelper.BuildDeviceUid(DeviceType.NacAlarmControlLevel, _controllerData.Id, dgpNo, 1),
										EndUid = UidHelper.BuildDeviceUid(DeviceType.NacAlarmControlLevel, _controllerData.Id, dgpNo, 100)
									});
									e = await retrieveNacAlarmControlLevelConfig.ExecuteCommandAsync();
									if (ErrorCodeHelper.CheckErrorCodeAndContinue(e))
									{
										RetrieveNacLiftControlLevelConfig retrieveNacLiftControlLevelConfig = new RetrieveNacLiftControlLevelConfig(_commsConnection);
										await retrieveNacLiftControlLevelConfig.SetParameterAsync(new RetrieveDeviceMsg
										{
											StartUid = UidHelper.BuildDeviceUid(DeviceType.NacLiftControlLevel, _controllerData.Id, dgpNo, 1),
											EndUid = UidHelper.BuildDeviceUid(DeviceType.NacLiftControlLevel, _controllerData.Id, dgpNo, 100)
										});
										e = await retrieveNacLiftControlLevelConfig.ExecuteCommandAsync();
									}
								}
							}
						}
					}
				}
			}
			// e is the code of the last step that ran: either the step whose code stopped the
			// chain, or the lift control level step when all of them passed.
			return e;
		}
	}
}
