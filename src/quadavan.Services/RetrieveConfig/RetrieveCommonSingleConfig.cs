/*
 * Fetches one configuration block from a controller and saves it as a device config row.
 * ExecuteCommandAsync sends a one-byte request built from the header to the base retrieval
 * routine, then raises a retrieving event. StoreRecord finds the non-deleted controller device by
 * a UID built from the controller id. It then updates that device's config row for the sub-type
 * taken from the message's start UID, or inserts a new one, and saves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Text.Unicode;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using SharpCompress.Compressors.Xz;
using quadavan.EntityFrameworkCore;
using quadavan.Entities;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using Device = quadavan.Entities.Device;

namespace quadavan.Services.RetrieveConfig;

internal class RetrieveCommonSingleConfig : RetrieveBaseConfig, IRetrieveCommand
{
    public RetrieveCommonSingleConfig(
        ICommsConnection commsConnection) : base(commsConnection)
    {
    }

    protected override int GetCurrentRecord(byte[] packet)
    {
        // Always reports record zero; the packet bytes are not inspected.
        return 0;
    }

    protected virtual string GetParentUid()
    {
        // The parent UID combines the controller device type, index 0 and the controller id; the
        // method is virtual so a subclass can point storage at another parent device.
        return UidHelper.BuildDeviceUid(
            DeviceType.Controller,
            0,
            _controllerData.Id);
    }

    protected override int GetConfigSubType(byte[] d)
    {
        // The sub-type comes from the device type encoded in the message's start UID; the packet
        // argument is ignored.
        return (int) UidHelper.GetDeviceType(_msg.StartUid);
    }

    protected override async Task StoreRecord(byte[] packet, int recordNo)
    {
        int configSubType = GetConfigSubType(packet);

        string parentUid = GetParentUid();

        var device = await _dbContext
            .Devices
            .FirstOrDefaultAsync(
                item => item.DeviceUid == parentUid
                && !item.IsDeleted);

        // With no matching non-deleted device, the packet is dropped and nothing is saved.
        if (device != null)
        {
            // A row with a null SubType matches only when configSubType is 0, so such a row counts
            // as sub-type 0.
            var result = _dbContext
                .Devices
                .Join(
                    _dbContext.DeviceConfigs,
                    dev => dev.Id,
                    cfg => cfg.DeviceId,
                    (dev, cfg) => new
                    {
                        dev,
                        cfg,
                    })
                .Where(item => 
                    item.dev.DeviceUid == parentUid
                    && (
                        (
                            item.cfg.SubType == configSubType
                        ) 
                        || (
                            item.cfg.SubType == null
                            && configSubType == 0
                        )
                    )
                    && !item.dev.IsDeleted)
                .Select(item => new { 
                    cfg = item.cfg
                });

            if (result.Any())
            {
                var deviceconfig = result
                    .FirstOrDefault()
                    .cfg;

                deviceconfig.ConfigData = DecodePacket(packet);
                // Writing SubType here turns a matched null-subtype row into an explicit 0.
                deviceconfig.SubType = configSubType;

                _dbContext
                    .DeviceConfigs
                    .Update(
                        deviceconfig);
            }
            else
            {
                await _dbContext
                    .DeviceConfigs
                    .AddAsync(
                        new DeviceConfig
                        {
                            DeviceId = device.Id,
                            TenantId = device.TenantId,
                            SubType = configSubType,
                            ConfigData = DecodePacket(packet),
                        });
            }
            // One save commits either the update or the insert.
            await _dbContext.SaveChangesAsync();
        }
    }

    public virtual async Task<ErrorCode> ExecuteCommandAsync()
    {
        var error = ErrorCode.NoError;
        try
        {
            // A zero header sends nothing and returns NoError.
            if (_header != 0)
            {
                List<byte> requestPacket = new List<byte>();
                requestPacket.Add((byte) _header);

                await RetrieveConfigDataAsync(requestPacket);

                await RaiseRetrievingEventAsync(
                    EventCode.RetrievingCommonConfigData,
                    null);
            }
        }
        catch(Exception)
        {
            // The exception detail is discarded, and if retrieval threw, the event is not raised.
            error = ErrorCode.UnknownError;
        }
            
        return error;
    }
}
