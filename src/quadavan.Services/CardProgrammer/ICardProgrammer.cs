/*
 * Declares the card programmer service. AddSocket takes a WebSocket with a completion source and a
 * key. Every other member targets one programmer, either by scpUid or through a DTO, and resolves
 * to an int, except RetrieveProgrammerSettingsAsync, which resolves to ProgrammerSettings.
 */
using System.Net.WebSockets;
using System.Threading.Tasks;
using Abp.Dependency;
using quadavan.DeviceControls.Dtos;
using quadavan.Service;
using quadavan.ServiceCore.Shared;

namespace quadavan.CardProgrammer
{
    public interface ICardProgrammer
    {
        Task AddSocket(WebSocket webSocket, TaskCompletionSource<object> taskCompletionSource, string resKey);
        /// <summary>
        /// format is a plain int, not the CardFormat enum, whose members are 0 and 1.
        /// </summary>
        Task<int> WriteCardAsync(string scpUid, int format, int siteCode, int cardNumber, bool forcedOverwrite);
        Task<int> BlankCardAsync(string scpUid);
        Task<int> OverwriteCardAsync(string scpUid);
        Task<int> CancelOperationAsync(string scpUid);
        Task<int> WriteReaderConfigCardAsync(WriteConfigCardDto writeCardControlDto);
        Task<int> WriteDefaultConfigCardAsync(string scpUid);
        Task<int> UpdateProgrammerSettingsAsync(string scpUid, ProgrammerSettings programmerSetting);
        Task<int> UpdateProgrammerConnectionAsync(ScpConnectionDto scpConnectionDto);
        Task<ProgrammerSettings> RetrieveProgrammerSettingsAsync(string scpUid);
    }
}
