/*
 * Declares a connection to one controller that sends packets and awaits the reply bytes, with an
 * optional custom timeout. It also reports whether it is online, starts or stops the link, and
 * reads or replaces its settings.
 */
using quadavan.Services.Drivers;

namespace quadavan.Services
{
    public interface ICommsConnection
    {
        public int ControllerId { get; }
        public string TimezoneId { get; }
        Task<byte[]> SendPacketAsync(byte[] data);
        Task<byte[]> SendPacketAsync(byte[] data, int customTimeout);
        bool IsOnline();
        void Start();
        void StopConnection();
        void StartConnection(Stream ns);
        Task SetConnectionInfo(IConnectionInfo connectionInfo);
        IConnectionInfo GetConnectionInfo();
        Task UpdateLicenseStatusAsync();
    }
}
