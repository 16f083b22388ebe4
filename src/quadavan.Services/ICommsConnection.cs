/*
 * Connection to one controller, identified by ControllerId. It sends byte packets and returns the
 * reply bytes, and exposes the connection settings and the start and stop controls used by
 * handlers and services.
 */
using System.IO;
using System.Threading.Tasks;
using quadavan.Services.Drivers;

namespace quadavan.Services
{
    public interface ICommsConnection
    {
        int ControllerId { get; }
        int WorkerId { get; }
        string TimezoneId { get; }

        Task<byte[]> SendPacketAsync(byte[] data);
        Task<byte[]> SendPacketAsync(byte[] data, int customTimeout);
        bool IsOnline();
        bool IsStopped();
        void Start();
        void StopConnection();
        void StartConnection(Stream ns);

        Task SetConnectionInfo(IConnectionInfo connectionInfo);
        IConnectionInfo GetConnectionInfo();
        Task UpdateLicenseStatusAsync();
        bool HasMultiMellalio();
        long? GetGroupCodeA(IList<long?> groupBits);
    }
}
