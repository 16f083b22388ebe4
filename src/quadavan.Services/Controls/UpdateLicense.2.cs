/*
 * Sends a license key to a DGP or a panel and reports whether it was accepted. The key comes from
 * the LICENSE action parameter with its hyphens removed. It is sent only when exactly 24
 * characters remain; otherwise the method returns ErrorCode.UPDATE_LICENSE without using the
 * connection. The payload gets a 0xA1 prefix and a length byte, plus a unit shell header when the
 * UID is not a panel. After a successful reply, one response byte decides between raising a
 * failure event and, for panels, refreshing the license status.
 */
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.Controls
{
    /// <summary>
    /// DeviceType: DGP, PANEL
    /// Command(s): UPDATE_LICENSE 
    /// </summary>
    [Command(DeviceType.DGP, ControlCommand.UPDATE_LICENSE)]
    [Command(DeviceType.PANEL, ControlCommand.UPDATE_LICENSE)]
    
    internal class UpdateLicense : BaseControl
    {
        public UpdateLicense(ControlCommand controlCommand)
        {
            _command = controlCommand;
            _command = controlCommand;
            _commandProtocolMap = new Dictionary<ControlCommand, byte>
            {
                { ControlCommand.UPDATE_LICENSE, 0x0A } ,
            };
        }

        public override async Task<ErrorCode> ExecuteCommandAsync(ICommsConnection commsConnection, string deviceUid)
        {
            // This default is also the result when the parameter is missing or has the wrong
            // length.
            var erc = ErrorCode.UPDATE_LICENSE;
            string license = ControlHelper.ParseParameter(_parameters,ActionParameterType.LICENSE);
            if (license != null)
            {
                string[] strings = license.Split("-");
                license = string.Join("", strings);
                // A key in six hyphen-separated groups of four characters, such as
                // AAAA-BBBB-CCCC-DDDD-EEEE-FFFF, joins to 24 characters and is sent. A key of 23
                // or 25 characters is not.
                if (license.Length == 24)
                {
                    List<byte> buf = new() { };
                    buf.Add(GetCommandHeader());
                    TcUtility.AddString(buf, license, license.Length);
           
                    List<byte> safeGalbevexProtocol = new List<byte>();
                    safeGalbevexProtocol.Add((byte)0xA1);
                    // The length byte counts the command header plus everything AddString
                    // appended.
                    safeGalbevexProtocol.Add((byte) buf.Count);
                    safeGalbevexProtocol.AddRange(buf);
                    // DGP UIDs are wrapped with a shell header that carries the DGP number; panel
                    // UIDs are sent without it.
                    if (UidHelper.GetDeviceType(deviceUid) != DeviceType.PANEL)
                    {
                        int dgpIndex = UidHelper.GetDeviceNumber(deviceUid);
                        GalbevexProtocol.AddUnitShellHeader(safeGalbevexProtocol, dgpIndex);
                    }
                    var response = await commsConnection.SendPacketAsync(safeGalbevexProtocol.ToArray());
                    erc = ParseResponseResult(response);
                    if (erc == ErrorCode.SUCCESS)
                    {
                        string message = string.Empty;
                        // The key counts as rejected only when GetByte at 8 returns 0x01. The code
                        // then becomes UPDATE_LICENSE_FAILED and the message is raised as a
                        // command-failed event.
                        if (TcUtility.GetByte(response, 8, 0) == 0x01)
                        {
                            message = "Invalide license key";
                        }
                        if (!string.IsNullOrEmpty(message))
                        {
                            erc = ErrorCode.UPDATE_LICENSE_FAILED;
                            await RaiseCommandFailedEvent(deviceUid, message);
                        }
                        else
                        {
                            // Only panels trigger a license status refresh. A DGP that accepts the
                            // key simply returns SUCCESS.
                            if (UidHelper.GetDeviceType(deviceUid) == DeviceType.PANEL)
                            {
                                await commsConnection.UpdateLicenseStatusAsync();
                            }

                        }
                        
                    }
                }
            }

            return erc;
        }
    }
}
