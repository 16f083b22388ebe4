/*
 * Reads the group mode and model from a panel and merges them into the NacGroupedData held in the
 * stored configuration. When the controller's hardware model name differs from the reply, it
 * updates that name and the main DGP's model in the database, then returns the merged data as
 * JSON.
 */
using System.Text.Json;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;

namespace quadavan.Services.RetrieveConfig;

internal class RetrieveNacModeConfig : RetrieveNacOptionsConfig
{
    public RetrieveNacModeConfig(ICommsConnection commsConnection) : base(commsConnection)
    {
        _header = GalbevexProtocol.Header.CHIP_INFO_HEADER;
        _subHeader = GalbevexProtocol.SubHeader.DGP_GROUP_MODE;
    }

    protected override string DecodePacket(byte[] packet)
    {
        NacGroupedData nacGroupedData = LoadNacGroupedData();
        // Mode is the byte at offset 3, and model is the UInt16 that follows it.
        int index = 3;

        if (nacGroupedData.CommonDgpOptions != null)
        {
            nacGroupedData.CommonDgpOptions.Mode = (NacMode)TcUtility.GetByte(packet, ref index, 0);
            nacGroupedData.CommonDgpOptions.Model = TcUtility.GetUInt16(packet, ref index);
        }
        else
        {
            // Create default instance if null
            nacGroupedData.CommonDgpOptions = new DgpData()
            {
                Mode = (NacMode)TcUtility.GetByte(packet, ref index, 0),
                Model = TcUtility.GetUInt16(packet, ref index)
            };
        }

        // The main DGP is the main-controller device numbered 16 under this controller.
        var nacMainDgp = UidHelper.BuildDeviceUid(DeviceType.MAIN_CONTROLLER, 
                                                  _controllerData.Id, 16);
        var nacController = _dbContext.Devices.FirstOrDefault(item => item.Id == _controllerData.Id);
        var nacDGP = _dbContext.Devices.FirstOrDefault(item => item.DeviceUid == nacMainDgp && !item.IsDeleted);
        // If either row is missing, or the model text already matches, the database is left alone,
        // but the decoded data is still returned.
        if (nacController != null && nacDGP != null)
        {
            if (nacController.HwModel != GalbevexProtocol.GetModelBasedLanguage((short)nacGroupedData.CommonDgpOptions.Model).ToString())
            {
                nacController.HwModel = GalbevexProtocol.GetModelBasedLanguage((short)nacGroupedData.CommonDgpOptions.Model).ToString();
                nacDGP.Model = (short)nacGroupedData.CommonDgpOptions.Model;

                _dbContext.Devices.Update(nacController);
                _dbContext.Devices.Update(nacDGP);
                _dbContext.SaveChanges();
            }
        }

        return JsonSerializer.Serialize(nacGroupedData);
    }
}
