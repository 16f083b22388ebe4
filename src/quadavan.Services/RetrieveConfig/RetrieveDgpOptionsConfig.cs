/*
 * Retrieves the options of the DGP named by the start UID and stores them, together with
 * previously saved common DGP options, as one grouped JSON document. LoadCommonDgpData finds the
 * saved config through a join of Devices and DeviceConfigs. It copies the saved CommonDgpOptions
 * into the shared _dgpGroupedData and sets _model from their model. DecodePacket calls it first,
 * so each serialized result carries the common options. For reader-type start UIDs,
 * ExecuteCommandAsync adds reader and OSDP LED data to the same object after the options retrieval
 * and writes the whole object back into the existing config row.
 */
using quadavan.ServiceCore.Shared;
using quadavan.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace quadavan.Services.RetrieveConfig
{
    [ConfigAttribute(DeviceType.dgpOnboard)]
    internal class RetrieveDgpOptionsConfig : RetrieveOnboardConfig
    {
        /// <summary>
        /// One instance is shared by DecodePacket, ExecuteCommandAsync and UpdateIOModuleConfig, so
        /// the parts filled in by each step accumulate in it.
        /// </summary>
        protected readonly DgpOptionsGroupedData _dgpGroupedData;

        public RetrieveDgpOptionsConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
            _header = GalbevexProtocol.Header.DgpOptionsConfig;
            _dgpGroupedData = new DgpOptionsGroupedData();
        }

        protected override string GetParentUid()
        {
            // The start UID itself identifies the parent DGP.
            return _msg.StartUid;
        }

        protected override int GetConfigSubType(byte[] d)
        {
            // Returns zero whatever the packet contains.
            return 0;
        }

        private DeviceConfig LoadCommonDgpData()
        {
            //We load first the saved DGP Option details of the device
            var dgpDeviceType = UidHelper.GetDeviceType(_msg.StartUid);
            var dgpNo = UidHelper.GetDeviceNumber(_msg.StartUid);

            // Matches only a non-deleted device with this controller, address and type; if several
            // match, the first config row is taken.
            var dgpOption = _dbContext.Devices
                .Join(_dbContext.DeviceConfigs, dev => dev.Id, cfg => cfg.DeviceId, (dev, cfg) => new { dev, cfg })
                .Where(h => h.dev.ParentId == _controllerData.Id
                && h.dev.Address == dgpNo
                && h.dev.Type == dgpDeviceType
                && h.dev.IsDeleted == false)
                .Select(h => h.cfg)
                .FirstOrDefault();

            // With no row, or an empty ConfigData, CommonDgpOptions and _model keep whatever
            // values they already had.
            if (dgpOption != null && !string.IsNullOrEmpty(dgpOption.ConfigData))
            {
                var commonDgpData = System.Text.Json.JsonSerializer.Deserialize<DgpCommonData>(dgpOption.ConfigData);
                if (commonDgpData != null)
                {
                    _dgpGroupedData.CommonDgpOptions = commonDgpData.CommonDgpOptions;
                    //from dgp model we need to set _model for validation
                    _model = (short)commonDgpData.CommonDgpOptions.Model;
                }
            }

            // The row is returned even when its ConfigData is empty, so UpdateIOModuleConfig can
            // still write to it.
            return dgpOption;
        }

        protected override string DecodePacket(byte[] packet)
        {
            LoadCommonDgpData();

            var options = new DgpOptionsData();
            // The four options are single bytes at offsets 2 to 5.
            int pos = 2;
            options.EolResistor = TcUtility.GetByte(packet, ref pos);
            options.InputResetTimer = TcUtility.GetByte(packet, ref pos);
            options.SirenMode = TcUtility.GetByte(packet, ref pos);
            options.InputExpTypes = TcUtility.GetByte(packet, ref pos);

            _dgpGroupedData.DgpOptions = options;
            return JsonSerializer.Serialize(_dgpGroupedData);
        }

        protected override void AddUnitShellHeader(List<byte> packet)
        {
            int dgpNo = UidHelper.GetDeviceNumber(_msg.StartUid);
            GalbevexProtocol.AddUnitShellHeader(packet, dgpNo);
        }

        public override async Task<ErrorCode> ExecuteCommandAsync()
        {
            var respRc = ErrorCode.None;
            try
            {
                //DGP Option details
                var bytesToExecute = new List<byte> { (byte)_header };
                await RetrieveConfigDataAsync(bytesToExecute);

                //DGP I/O Modules config that required reader details and Led- IOMMOD
                if(UidHelper.GetDeviceType(_msg.StartUid) == DeviceType.dgpReader)
                {
                    // assign the reader options to DgpOptions object
                    _dgpGroupedData.ReaderOptions = await RetrieveIOModuleReadersAsync();

                    // retrieve osdp led options
                    _dgpGroupedData.OsdpLedFeatures = await RetrieveIOModuleLedFeaturesAsync();
                    // Runs after ReaderOptions and OsdpLedFeatures are assigned, so the saved JSON
                    // includes them.
                    await UpdateIOModuleConfig();
                }
            }
            catch (Exception)
            {
                // Any exception, including a database failure, is reported as ComsError and the
                // exception itself is discarded.
                respRc = ErrorCode.ComsError;
            }

            return respRc;
        }

        private async Task UpdateIOModuleConfig()
        {
            // Reloading also re-copies the saved common options into _dgpGroupedData before it is
            // serialized.
            var dgpOption = LoadCommonDgpData();

            if (dgpOption != null)
            {
                // Replaces the whole ConfigData; nothing is saved when no config row exists.
                dgpOption.ConfigData = JsonSerializer.Serialize(_dgpGroupedData);
                _dbContext.DeviceConfigs.Update(dgpOption);
                _dbContext.SaveChanges();
            }
        }
    }
}
