using System;

namespace quadavan.Services
{
    /// <summary>
    /// Raised by TcpConnection.CommsDisconnected when the link to a controller drops.
    /// </summary>
    public class CommsDisconnectedEventArgs : EventArgs
    {
        public CommsDisconnectedEventArgs(int controllerId)
        {
            ControllerId = controllerId;
        }

        public int ControllerId { get; }
    }
}
