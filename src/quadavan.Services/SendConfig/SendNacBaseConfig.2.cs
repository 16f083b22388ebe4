/*
 * Builds two NAC control commands sent under the encrypted config header, a download-complete
 * command and a record delete command. Both start with the sub-header and a zero field whose width
 * comes from GetNacRecordSize, which subclasses override per record type.
 */
using System.Text.Json;
using quadavan.Entities;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using static quadavan.ServiceCore.Shared.TecomProtocol;
using quadavan.ServiceCommon.Shared;

namespace quadavan.Services.SendConfig
{
	internal class SendNacBaseConfig : SendBaseConfig
	{
		public SendNacBaseConfig(ICommsConnection commsConnection)
			: base(commsConnection)
		{
		}
		protected async Task<ErrorCode> SendNacDownloadComplete(SubHeader completeType)
		{
			var errorCode = ErrorCode.UnknownError;
			var payload = new List<byte> { (byte)completeType };
			for (int i = 0; i < GetNacRecordSize(); i++)
			{
				payload.Add(0x00);
			}

			payload.Add(0x02);
			errorCode = await SendPayload(Header.ENCRYPTED_CONFIG_COMMAND, payload);
			return errorCode;
		}

		/// <summary>
		/// The default width is one byte; subclasses widen it for record types whose numbers need
		/// more bytes.
		/// </summary>
		protected virtual int GetNacRecordSize()
		{
			return 1;
		}

		protected async Task<ErrorCode> SendNacDeleteCommand(SubHeader completeType, int recordNo)
		{
			var errorCode = ErrorCode.UnknownError;
			var payload = new List<byte> { (byte)completeType };
			for (int i = 0; i < GetNacRecordSize(); i++)
			{
				payload.Add(0x00);
			}
			// Record number 0 yields a single 0x01 byte. Otherwise 0x03 is followed by the record
			// number in little-endian order across GetNacRecordSize bytes: record 300 with size 2
			// gives 0x2C then 0x01.
			if (recordNo == 0)
			{
				payload.Add(0x01);
			}
			else
			{
				payload.Add(0x03);
				payload.Add((byte)(recordNo));
				for (int i = 1; i < GetNacRecordSize(); i++)
				{
					var byteShift = recordNo >> (i * 8);
					payload.Add((byte)(byteShift));
				}
			}
			errorCode = await SendPayload(Header.ENCRYPTED_CONFIG_COMMAND, payload);
			return errorCode;
		}

	}
}
