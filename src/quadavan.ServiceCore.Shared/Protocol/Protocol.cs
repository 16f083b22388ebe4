namespace quadavan.Services
{
    /// <summary>
    /// Bytes of the panel control messages (door and DGP commands) and the reader-bus protocol
    /// numbers that the comms code and the device set-up send.
    /// </summary>
    public static class Protocol
    {
        // control message types: type, length, command, device number, argument
        public const byte CommandTc = 0x0B;
        public const byte CommandRb = 0x0C;
        public const byte CommandRbV2 = 0x0D;

        // door commands carried by CommandTc
        public const byte DoorOpen = 0x01;           // unlock
        public const byte DoorClose = 0x02;          // lock
        public const byte DoorForceClose = 0x03;
        public const byte DoorTimeout = 0x04;        // unlock for the given seconds
        public const byte DoorOpenStop = 0x05;
        public const byte DoorEnable = 0x06;
        public const byte DoorModeRequest = 0x07;
        public const byte DoorModeRequestOff = 0x08;
        public const byte DoorTemporaryOpen = 0x09;
        public const byte DoorTemporaryClose = 0x0A;

        // reader bus protocols (bus configuration ProtocolId)
        public const byte Wiegand26 = 0x00;
        public const byte Osdp = 0x01;
    }
}

namespace quadavan.ServiceCore.Shared.Protocol
{
    /// <summary>Message types of the control messages; the callers' comments give the values.</summary>
    public enum DataMessageIds : byte
    {
        HeaderMessage = 0x02,
        InputControl = 0x05,
        ControlRelayOutput = 0x06,
        EdkDgpSystem = 0xA1,
        EventGenerate = 0xA7,
    }

    /// <summary>Sub-commands of the EdkDgpSystem message; the callers' comments give the values.</summary>
    public enum DataCommand : byte
    {
        TCPInputControl = 0x02,
        InputControl = 0x07,
    }
}
