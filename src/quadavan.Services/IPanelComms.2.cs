/*
 * Declares the entry point for panel communication, which sends a comms message for a string
 * result and starts, stops or looks up connections by controller id.
 */
using quadavan.ServiceCore.Messages;

namespace quadavan.Services
{
    public interface IPanelComms
    {
        Task<string> SendPanelDataAsync(CommsMsg request);
        ICommsConnection GetCommsConnection(int controllerId);
        Task StartConnection(int controllerId);
        Task StopConnection(int controllerId);
    }
}
