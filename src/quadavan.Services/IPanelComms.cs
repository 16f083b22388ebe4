using System.Threading.Tasks;
using quadavan.ServiceCore.Messages;

namespace quadavan.Services
{
    internal interface IProcessPanelRequest // Asynchronous
    {
        Task<string> ProcessDataRequestAsync(byte[] request);
    }

    /// <summary>
    /// interface for panel comms
    /// </summary>
    public interface IPanelComms
    {
        // Asynchronous
        Task<string> SendPanelDataAsync(CommsMsg request);
        ICommsConnection GetCommsConnection(int controllerId);
        /// <summary>
        /// Start and stop are keyed by controller id, so callers can act on one panel's link
        /// without holding its connection.
        /// </summary>
        Task StartConnection(int controllerId);
        Task StopConnection(int controllerId);
    }

    /// <summary>
    /// NotConnected is explicitly 0, so a default or uninitialised value reads as not connected.
    /// </summary>
    internal enum PanelCommsState
    {
        /// <summary>
        /// The panel is not connected currently.
        /// </summary>
        NotConnected = 0,

        /// <summary>
        /// The panel connection is being opened.
        /// </summary>
        OpeningConnection,

        /// <summary>
        /// The panel is connected to.
        /// </summary>
        Connected,

        /// <summary>
        /// The panel connection has been stopping.
        /// </summary>
        Stopped,

        /// <summary>
        /// The panel connection is restarting.
        /// </summary>
        Restarting
    }
}
