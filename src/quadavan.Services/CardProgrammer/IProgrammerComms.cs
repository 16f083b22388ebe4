/*
 * Declares communication with a single programmer. Its calls carry no scpUid, so the instance
 * fixes the target, and completion is reported through the TaskCompleted event with ScpEventArgs.
 * It adds StopCommunicationAsync, UpdateConnectionPasswordAsync and EnableScpInterfaceAsync, which
 * ICardProgrammer does not have.
 */
using System;
using System.Threading.Tasks;
using Abp.Dependency;
using ScpEngine;
using quadavan.DeviceControls.Dtos;
using quadavan.Service;
using quadavan.ServiceCore.Shared;

namespace quadavan.CardProgrammer
{
    public interface IProgrammerComms
    {
        event System.EventHandler<ScpEventArgs> TaskCompleted;

        /// <summary>
        /// CancelTask is synchronous and returns nothing, unlike CancelOperationAsync, which yields
        /// an int.
        /// </summary>
        void CancelTask();
        Task<int> WriteCardAsync(int format, int siteCode, int cardNumber, bool forcedOverwrite);
        Task<int> BlankCardAsync();
        Task<int> OverwriteCardAsync();
        Task<int> CancelOperationAsync();
        Task<int> WriteReaderConfigCardAsync(WriteConfigCardDto writeCardControlDto);
        Task<int> WriteDefaultConfigCardAsync();
        Task<int> UpdateProgrammerSettingsAsync(ProgrammerSettings programmerSetting);
        Task<int> StopCommunicationAsync();
        Task<int> UpdateConnectionPasswordAsync(string connectionPassword);
        Task<int> EnableScpInterfaceAsync();
        Task<ProgrammerSettings> RetrieveProgrammerSettingsAsync();
    }
}
