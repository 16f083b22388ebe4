/*
 * Sends a download-complete command whose sub-header is taken from the device number in the
 * message UID.
 */
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using static quadavan.ServiceCore.Shared.TecomProtocol;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.SendConfig
{
	[Config(DeviceType.NacComplete)]
	internal class SendNacCompleteConfig : SendNacBaseConfig
	{
		SubHeader _completeType;

		public SendNacCompleteConfig(ICommsConnection commsConnection)
			: base(commsConnection)
		{
		}

		public override Task<ErrorCode> ExecuteCommandAsync()
		{
			_completeType = (SubHeader)(byte)UidHelper.GetDeviceNumber(_msg.DeviceUid);
			return SendNacDownloadComplete(_completeType);
		}

		/// <summary>
		/// Widens the zero field for multi-byte record types: two bytes for option switch, loop and
		/// PEB data, three for user data, and one otherwise. This relies on _completeType being set
		/// in ExecuteCommandAsync before the send.
		/// </summary>
		protected override int GetNacRecordSize()
		{
			if ((_completeType == SubHeader.PACKET_ID_OPTION_SWITCH_DATA) ||
				(_completeType == SubHeader.PACKET_ID_LOOP_DATA) ||
				(_completeType == SubHeader.PACKET_ID_PEB_DATA))
			{
				return 2;
			}
			else if (_completeType == SubHeader.PACKET_ID_USER_DATA)
			{
				return 3;
			}
			else
			{
				return base.GetNacRecordSize();
			}
		}

	}
}
