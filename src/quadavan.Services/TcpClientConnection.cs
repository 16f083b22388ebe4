using System.Net.Sockets;
using System.Threading;
using Microsoft.Extensions.Logging;
using quadavan.Configuration;

namespace quadavan.Services
{
    /// <summary>
    /// A controller reached over TCP at its network address (ControllerCommsType.TcpClient): each
    /// start opens a TCP client to the address and hands its stream to TcpConnection, which then
    /// enrols and opens the connection. A failed connect, or a restart after the link dropped, tries
    /// again after ReconnectionInterval, as UltraSyncConnection does with its relay server.
    /// </summary>
    internal class TcpClientConnection : TcpConnection
    {
        private const int ReconnectionInterval = 20 * 1000;

        private readonly string _host;
        private readonly int _port;
        private TcpClient _tcpClient;
        private Timer _reconnectTimer;

        public TcpClientConnection(IServiceResourceManager serviceResourceManager, IAppConfigurationAccessor appConfigurationAccessor, int controllerId, string host, int port)
            : base(serviceResourceManager, appConfigurationAccessor, controllerId)
        {
            _host = host;
            _port = port;
        }

        public override void Start()
        {
            if (_commsState == PanelCommsState.Stopped)
            {
                return;
            }

            try
            {
                _tcpClient?.Dispose();
                _tcpClient = new TcpClient();
                _tcpClient.Connect(_host, _port);
                StartConnection(_tcpClient.GetStream());
            }
            catch (SocketException e)
            {
                _logger.LogWarning("Controller {id}: cannot connect to {host}:{port}. {message}", ControllerId, _host, _port, e.Message);
                _reconnectTimer?.Dispose();
                _reconnectTimer = new Timer(_ => Start(), null, ReconnectionInterval, Timeout.Infinite);
            }
        }

        protected override void Disconnect()
        {
            _reconnectTimer?.Dispose();
            _reconnectTimer = null;
            base.Disconnect();
            _tcpClient?.Dispose();
            _tcpClient = null;
        }
    }
}
