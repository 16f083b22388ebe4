/*
 * Describes one reporting communications path as CommsPathGroupData, a bundle of nullable
 * sections: common settings, phone dialling, IP endpoint, encryption and user authentication. Each
 * section carries its own SubType byte, so it can be told apart from the others even outside the
 * container. Timeouts, retries and times are raw bytes or ushorts, and no unit or range is
 * enforced here.
 */
namespace quadavan.ServiceCore.Shared
{
    /// <summary>
    /// Common path settings: routing (priority, location, slot, backup path), report format and
    /// filter bytes, station and account numbers, retry and timeout counts, the test-call schedule
    /// and a security password.
    /// </summary>
    public class CommsPathCommonData
    {
        public byte SubType { get; set; }

        public byte Priority { get; set; }

        public byte Location { get; set; }

        public byte Slot { get; set; }
        /// <summary>
        /// Refers to another path by its byte number; nothing here checks that the path exists or
        /// differs from this one.
        /// </summary>
        public byte BackupForPath { get; set; }

        public byte ReportFormat { get; set; }

        public byte SubFormat { get; set; }

        public byte FormatFlags { get; set; }

        public byte FilterFlags { get; set; }

        public byte ReportingFlags { get; set; }

        public byte FilterArea { get; set; }

        public byte FilterAreaGroup { get; set; }

        public byte Timezone { get; set; }

        public ushort StationNumber { get; set; }

        public int AccountNumber { get; set; }

        public byte MessageRetries { get; set; }

        public byte WaitTimeBetweenConnections { get; set; }

        public ushort MessagAckTimeout { get; set; }

        public string? SecPassword { get; set; }

        public byte PasswordAttempts { get; set; }

        public byte TestOption { get; set; }

        public byte TestCallHour { get; set; }

        public byte TestCallMinute { get; set; }

        public ushort HeartbeatTimeout { get; set; }

        public byte TestDayOfWeek { get; set; }

        public byte MultibreakAlarmTimeout { get; set; }

        public byte ConnectionTimeout { get; set; }

        public byte ConnectionRetries { get; set; }

        public byte ExtraFlags { get; set; }


    }

    /// <summary>
    /// Dial-out settings: ring and call counts, an optional PABX string, two phone numbers and a
    /// redial count.
    /// </summary>
    public class CommsPathPhoneData
    {
        public byte SubType { get; set; }

        public byte ModemFlags { get; set; }
        public byte NoOfRings { get; set; }

        public byte NoOfCalls { get; set; }

        public string? PABX { get; set; }

        public string? Phone1 { get; set; }

        public string? Phone2 { get; set; }

        public byte RedialCount { get; set; }

    }

    /// <summary>
    /// IP endpoint: CISIP is a string, and the listen and send ports are separate ushorts, so each
    /// lies in 0..65535.
    /// </summary>
    public class CommsPathIPData
    {
        public byte SubType { get; set; }

        public byte IPFlags { get; set; }

        public ushort ListenPort { get; set; }

        public string? CISIP { get; set; }
        public ushort SendPort { get; set; }
    }

    /// <summary>
    /// An encryption key string with a byte encryption type.
    /// </summary>
    public class CommsPathEncryptionData
    {
        public byte SubType { get; set; }

        public string? EncryptionKey { get; set; }

        public byte EncryptionType { get; set; }

    }

    /// <summary>
    /// Username and password strings for the path's user authentication.
    /// </summary>
    public class CommsPathRequesUserAuthenticationData
    {
        public byte SubType { get; set; }

        public string? Username { get; set; }
        public string? Password { get; set; }

    }

    /// <summary>
    /// Every section is nullable, so a path may carry any subset of them, and callers must
    /// null-check each section before reading it.
    /// </summary>
    public class CommsPathGroupData
    {
        public CommsPathCommonData? CommonData { get; set; }


        public CommsPathPhoneData? PhoneData { get; set; }


        public CommsPathIPData? IPData { get; set; }


        public CommsPathEncryptionData? EncryptionData { get; set; }


        public CommsPathRequesUserAuthenticationData? RequesUserAuthenticationData { get; set; }

        


    }


}
