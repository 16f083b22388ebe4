/*
 * Sends a new license key to a panel or IP device and reports whether it was accepted. The key
 * comes from the action parameters and is stripped of dashes. It must then be exactly 24
 * characters; otherwise nothing is sent and APIInvalidLicense is returned. A successful reply is
 * checked for a rejection flag. A panel whose key is accepted has its license status refreshed.
 */
namespace quadavan.Services.Controls;

using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using ServiceCore;
using ServiceCore.Shared;
using ServiceCore.Shared.Protocol;
using Services;

/// <summary>
/// sending license key handler
/// </summary>
[CommandAttribute(DeviceType.Ip, ControlCommand.LicenseUpdate)]
[CommandAttribute(DeviceType.Panel, ControlCommand.LicenseUpdate)]
internal class UpdateLicense : BaseControl
{
    public UpdateLicense(ControlCommand controlCommand)
    {
        this._command = controlCommand;
        this._commandProtocolMap = new Dictionary<ControlCommand, byte> () { { ControlCommand.LicenseUpdate, 10 } };
    }

    public override async Task<ErrorCode> ExecuteCommandAsync(ICommsConnection commsConnection, string deviceUid)
    {
        // This stays the result when the parameter is missing or the key has the wrong length.
        ErrorCode returnCode = ErrorCode.APIInvalidLicense; // invalid license key : invalid key from panel 
        string newlicenceKey = ControlHelper.ParseParameter(_parameters, ActionParameterType.NewLicenseKey);

        if (newlicenceKey != null)
        {
            string[] text = newlicenceKey.Split('-');
            // Example: six dash-separated groups of four characters join into 24 characters and
            // pass the check below.
            newlicenceKey = string.Join("", text);

            if (newlicenceKey.Length == 24)
            {
                List<byte> data = new List<byte>();
                data.Add(this.GetCommandHeader());
                TcUtility.AddString(data, newlicenceKey, newlicenceKey.Length);

                List<byte> packet = new List<byte>();
                packet.Add((byte)DataMessageIds.EdkDgpSystem);        // $A1
                packet.Add((byte)data.Count);
                packet.AddRange(data);

                // Non-panel devices need the shell header addressed to their device number; panel
                // packets go unwrapped.
                if (UidHelper.GetDeviceType(deviceUid) != DeviceType.Panel)
                {
                    var driverAddress = UidHelper.GetDeviceNumber(deviceUid);
                    GalbevexProtocol.AddUnitShellHeader(packet, driverAddress);
                }

                var response = await commsConnection.SendPacketAsync(packet.ToArray());
                returnCode = BaseControl.ParseResponseResult(response);

                if (returnCode == ErrorCode.Success)
                {
                    string failureMsg = string.Empty;
                    // A reply byte of 1 at offset 8 marks the key as rejected, which turns success
                    // into LicenceNotUpdated and raises a command-failed event.
                    if (TcUtility.GetByte(response, 8, 0) == 01)
                    {
                        failureMsg = "Invalide license key";
                    }

                    if (!string.IsNullOrEmpty(failureMsg))
                    {
                        returnCode = ErrorCode.LicenceNotUpdated;
                        await RaiseCommandFailedEvent(deviceUid, failureMsg);
                    }
                    else
                    {
                        if (UidHelper.GetDeviceType(deviceUid) == DeviceType.Panel)
                        {
                            await commsConnection.UpdateLicenseStatusAsync();
                        }
                    }
                }
            }
        }

        return returnCode;
    }
}
