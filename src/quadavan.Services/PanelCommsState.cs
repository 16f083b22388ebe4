/*
 * Lists the states of a panel comms connection, with explicit values from 0 to 4.
 */
namespace quadavan.Services
{
    internal enum PanelCommsState
    {
        NotConnected = 0,
        OpeningConnection = 1,
        Connected = 2,
        Stopped = 3,
        Restarting = 4
    }
}
