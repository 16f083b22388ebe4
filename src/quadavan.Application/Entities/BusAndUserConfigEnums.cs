namespace quadavan.Entities
{
    /// <summary>
    /// Baud rate codes of a reader bus (BusConfigData.BaudRate), as the bus audit names them.
    /// </summary>
    public enum Baud : byte
    {
        Baud4800 = 0,
        Baud9600 = 1,
        Baud19200 = 2,
        Baud38400 = 3,
        Baud57600 = 4,
        Baud115200 = 5,
    }

    /// <summary>
    /// DeviceConfig.SubType of a user's configuration row; the general row is the default one
    /// (SubType 0), which the capacity look-ups read.
    /// </summary>
    public enum UserSubType
    {
        General = 0,
    }
}
