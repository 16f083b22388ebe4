/*
 * Drives a card programmer for reader devices. Each entry point checks permission, calls the
 * matching card-programmer operation with the device UID and awaits its integer response code. It
 * then raises an action event and turns the code into an ScpResult whose message is localized from
 * the status name.
 */
using Abp.Authorization;
using ScpEngine;
using quadavan.CardProgrammer;
using System;
using System.Threading.Tasks;
using quadavan.DeviceControls.Dtos;
using Abp.Domain.Repositories;
using quadavan.Entities;
using quadavan.ServiceCore.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using quadavan.Authorization;

namespace quadavan.DeviceControls
{
    [AbpAuthorize(AppPermissions.Pages_Administration_ReaderConfigCards, AppPermissions.Pages_CardHolders)]
    public class ScpControlAppService : DeviceControlBase, IScpControlAppService
    {
        private readonly ICardProgrammer _cardProgrammer;
        private readonly IRepository<Device> _deviceRepository;

        public ScpControlAppService(IServiceResourceManager serviceResourceManager, ICardProgrammer cardProgrammer,
            IRepository<Device> deviceRepository) : base(null)
        {
            _serviceResourceManager = serviceResourceManager;
            _cardProgrammer = cardProgrammer;
            _deviceRepository = deviceRepository;
        }

        public async Task<ScpResult> WriteUserCard(WriteCardControlDto input)
        {
            if (!IsPermissionGranted(input))
            {
                throw new AbpAuthorizationException(L("UnauthorisedAction"));
            }

            // CardFormat 1 maps to 0 and any other value maps to 1, e.g. 1 gives 0, while 2 or 0
            // give 1.
            int cardformat = input.CardFormat == 1 ? 0 : 1;

            var responseCode = await _cardProgrammer.WriteCardAsync(input.DeviceUid, cardformat, input.SiteCode,
                input.CardNumber,
                input.ForcedOverwrite);

            // The event is raised after the write whatever the response code, but not if the card
            // programmer throws.
            await RaiseActionEventAsync(input.ControlCommand, input.DeviceUid);

            return TranslateResponseCode(responseCode);
        }

        private ScpResult TranslateResponseCode(int responseCode)
        {
            // The code is cast to ScpResponseStatus and its name is used as the localization key;
            // a code with no named member yields its number as the name.
            var result = (ScpResponseStatus)responseCode;
            return new ScpResult
            {
                ResponseStatus = result,
                Message = L(result.ToString())
            };

        }

        public async Task<ScpResult> WriteConfigCard(WriteConfigCardDto input)
        {
            if (!IsPermissionGranted(input))
            {
                throw new AbpAuthorizationException(L("UnauthorisedAction"));
            }

            var responseCode = await _cardProgrammer.WriteReaderConfigCardAsync(input);

            await RaiseActionEventAsync(input.ControlCommand, input.DeviceUid);

            return TranslateResponseCode(responseCode);
        }

        public async Task<ScpResult> CommonScpControl(DeviceCommandAction input)
        {
            // CancelAllOperations is not permission-checked; every other command is checked before
            // anything is sent.
            if (input.ControlCommand != ControlCommand.CancelAllOperations && !IsPermissionGranted(input))
            {
                throw new AbpAuthorizationException(L("UnauthorisedAction"));
            }

            int result = 0;

            // Only these four commands reach the card programmer; any other throws before a
            // programmer call or an event.
            switch (input.ControlCommand)
            {
                case ControlCommand.BlankCard:
                    result = await _cardProgrammer.BlankCardAsync(input.DeviceUid);
                    break;

                case ControlCommand.CancelAllOperations:
                    result = await _cardProgrammer.CancelOperationAsync(input.DeviceUid);
                    break;

                case ControlCommand.OverwriteCardWithCurrentAccessLevels:
                    result = await _cardProgrammer.OverwriteCardAsync(input.DeviceUid);
                    break;

                case ControlCommand.WriteDefaultConfigurationCard:
                    result = await _cardProgrammer.WriteDefaultConfigCardAsync(input.DeviceUid);
                    break;

                default:
                    {
                        throw new AbpAuthorizationException(L("UnsupportedCommand"));
                    }
            }

            // The event is raised after the operation completes, using the command and device UID
            // from the input.
            await RaiseActionEventAsync(input.ControlCommand, input.DeviceUid);

            return TranslateResponseCode(result);


        }
    }
}
