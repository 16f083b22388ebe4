/*
 * Drives the card programmer over a serial port. SendPacket frames each payload (header, payload,
 * CRC low byte then high byte, sync follower), writes it, and blocks until the DataReceived
 * handler pulls a packet out of the receive buffer and signals a ManualResetEvent. Most operations
 * wrap their bytes in an SPI envelope (0x78, length, data) and count as successful only when the
 * reply's response code is 0x01. KeepAlive and PollForResponse send an empty poll frame and decode
 * what comes back into ResponseMsg objects with JSON-serialized card or settings data. Every send
 * shares one reply slot and one event, so each call waits for its reply before the next send.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Metadata;
using System.Text.Json;
using System.Threading.Tasks;
using ScpEngine.Messages;
using quadavan.ServiceCommon.Shared;

namespace ScpEngine
{
    /// <summary>
    /// Values are written as the format byte of a write card command.
    /// </summary>
    enum CardFormat
    {
        Galbevex27Bit = 0,
        Wiegand26Bit = 1
    }


    internal class ScpSerialDriver : IScpProtocol
    {
        /// <summary>
        /// Opened in the constructor; every send checks IsOpen before writing.
        /// </summary>
        private readonly System.IO.Ports.SerialPort _serialPort;
        /// <summary>
        /// Null is turned into an empty string, so BuildOpenConnectionPacket never receives null.
        /// </summary>
        private readonly string _connectionPassword;

        private readonly IScpLog _scpLog;
        /// <summary>
        /// Receive accumulator of 1024 bytes; incoming bytes are appended at _byteRead and a
        /// consumed packet is shifted out from the front.
        /// </summary>
        private readonly byte[] _buffer;
        /// <summary>
        /// Set on the receive thread by ProcessPacket and copied out by SendPacket after the event
        /// is signalled.
        /// </summary>
        private byte[] _repliedMessage;
        /// <summary>
        /// Count of bytes in _buffer that have not yet been consumed as a packet.
        /// </summary>
        private int _byteRead;
        /// <summary>
        /// Milliseconds SendPacket waits for a reply before it returns null.
        /// </summary>
        private int _ackTimeout = 2000;
        /// <summary>
        /// Starts unsignalled; SendPacket resets it before each send and ProcessPacket sets it when
        /// a packet arrives.
        /// </summary>
        private System.Threading.ManualResetEvent _manualResetEvent = new System.Threading.ManualResetEvent(false);

        public ScpSerialDriver(IScpLog scpLog, System.IO.Ports.SerialPort serialPort, string connectionPassword)
        {
            // Null or empty both become string.Empty.
            _connectionPassword = string.IsNullOrEmpty(connectionPassword) ? string.Empty : connectionPassword;
            _scpLog = scpLog;
            _serialPort = serialPort;
            // The handler is attached before Open, so it is in place for any data that arrives
            // once the port opens.
            _serialPort.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(SerialPort_DataReceived);

            try
            {
                // A failed open does not throw out of the constructor: it is logged and the comm
                // state is set to Error, and later sends then fail the IsOpen check.
                _serialPort.Open();
            }
            catch (Exception)
            {
                _scpLog.LogMessage($"{_serialPort.PortName} not open or found", LogType.LogInfo);
                _scpLog.SetCommState(CommState.Error);
            }

            _buffer = new byte[1024];
            _byteRead = 0;
        }

        private void SerialPort_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {
            // Reads only into the free tail of the buffer, so existing unconsumed bytes are kept.
            var bytesRead = _serialPort.Read(_buffer, _byteRead, _buffer.Length - _byteRead);

            if (bytesRead > 0)
            {
                _byteRead += bytesRead;

                // try to extract scp packet if there is any
                var packet = ScpProtocol.ExtractPacket(_buffer, _byteRead, out int bytesProcessed);
                // bytesProcessed is the number of bytes ExtractPacket consumed; _byteRead now
                // counts only what is left after them.
                _byteRead -= bytesProcessed;

                if (packet != null)
                {
                    // ExtractPacket is called once per event, so only one packet is handled here;
                    // any further complete packet waits in the buffer until the next DataReceived.
                    ProcessPacket(packet.ToArray()); // process one scp packet

                    // if there is overflow, move it to head
                    if (bytesProcessed > 0 && _byteRead > 0)
                    {
                        // Leftover bytes are moved to the head through a temporary array. For
                        // example, with 30 bytes buffered and 20 consumed, bytes 20 to 29 become
                        // bytes 0 to 9 and _byteRead is 10.
                        var buffertemp = new Byte[_byteRead];

                        Array.Copy(_buffer, bytesProcessed, buffertemp, 0, _byteRead);
                        Array.Copy(buffertemp, 0, _buffer, 0, _byteRead);
                    }
                }
            }
        }

        private void ProcessPacket(byte[] packet)
        {
            var responseCode = ScpProtocol.GetPpppResponse(packet);

            // Stores the packet before setting the event, so a waiting SendPacket always finds the
            // new reply when WaitOne returns.
            _repliedMessage = packet;
            _manualResetEvent.Set();
        }

        public bool OpenConnection()
        {
            _scpLog.LogMessage("Open connection to card programmer", LogType.LogInfo);
            var openConnection = ScpProtocol.BuildOpenConnectionPacket(_connectionPassword);
            // Waits for a reply like any command; the connection counts as open when any non-empty
            // reply arrives within the timeout, whatever its response code.
            var ack = SendPacket(openConnection.ToArray(), false);

            if (ack != null && ack.Length > 0)
                return true;

            return false;
        }

        /// <summary>
        /// Builds a frame with no payload: the header of the given type, its CRC low byte then high
        /// byte, then the sync follower.
        /// </summary>
        private void SendNullAcknowledge(ScpProtocol.ProtocolHeaderType type)
        {
            List<byte> message = new List<byte>();
            ScpProtocol.BuildHeader(message, type);

            var crc = ScpProtocol.ComputeCRC(message.ToArray());

            message.Add((byte)crc);
            message.Add((byte)(crc >> 8));
            ScpProtocol.AddSyncFollower(message);

            SendSerialData(message.ToArray(), 0, message.Count);
        }

        /// <summary>
        /// Write failures are not thrown to the caller: a closed port or an exception from Write is
        /// logged and the comm state is set to Error, and a waiting SendPacket then times out with
        /// null.
        /// </summary>
        private void SendSerialData(byte[] data, int offset, int len)
        {
            bool success;
            string errorMsg = "";
            try
            {
                if (_serialPort.IsOpen)
                {
                    _serialPort.Write(data, 0, len);
                    success = true;
                }
                else
                {
                    success = false;
                }
            }
            catch (Exception ex)
            {
                errorMsg = ex.Message;
                success = false;
            }

            if (!success)
            {
                if (string.IsNullOrEmpty(errorMsg))
                    errorMsg = $"{_serialPort.PortName} is not open";

                _scpLog.LogMessage($"Failed to send serial data: {errorMsg}", LogType.LogInfo);
                _scpLog.SetCommState(CommState.Error);
            }
        }


        // sends data to card programmer and waits for reply.
        // if reply received, return the reply packet
        // else if timed out, failed, then null is returned
        public byte[] SendPacket(byte[] data, bool skipResponse = false)
        {
            byte[] reply = null;
            // Reset before sending, so a signal left over from an earlier packet is not taken as
            // the reply to this one.
            _manualResetEvent.Reset();

            if (data != null)
            {
                List<byte> message = new List<byte>();
                ScpProtocol.BuildHeader(message, ScpProtocol.ProtocolHeaderType.Command); // message sent to card programmer
                message.AddRange(data);

                // The CRC covers the header and payload, and is appended low byte first.
                var crc = ScpProtocol.ComputeCRC(message.ToArray());

                message.Add((byte)crc);
                message.Add((byte)(crc >> 8));
                ScpProtocol.AddSyncFollower(message);

                SendSerialData(message.ToArray(), 0, message.Count);
            }
            else
            {
                // A null payload sends an empty poll frame instead of a command, which KeepAlive
                // and PollForResponse rely on.
                SendNullAcknowledge(ScpProtocol.ProtocolHeaderType.Poll); // Send NULP
            }

            if (!skipResponse)
            {
                // Blocks the calling thread for up to _ackTimeout (2000 ms); on timeout reply
                // stays null.
                if (_manualResetEvent.WaitOne(_ackTimeout))
                {
                    // Copies the stored packet, so the caller gets its own array even if another
                    // packet replaces _repliedMessage later.
                    reply = new byte[_repliedMessage.Length];
                    Array.Copy(_repliedMessage, reply, _repliedMessage.Length);
                }
            }

            // The 100 ms pause applies after every send, including hangups and timed-out sends, so
            // each call takes at least that long.
            Task.Delay(100).Wait(); // wait 100ms before next command is sent

            return reply;
        }

        /// <summary>
        /// Sends one command byte inside the SPI envelope as [0x78, 0x01, command] and reports
        /// success only on response code 0x01.
        /// </summary>
        public bool SendGenericCommand(byte command)
        {
            List<byte> spiData = new List<byte>();
            spiData.Add(command);
            List<byte> data = new();
            data.Add(0x78); // this is SPI data
            data.Add((byte)spiData.Count); // this is length of data
            data.AddRange(spiData);
            var reply = SendPacket(data.ToArray(), false);

            return ScpProtocol.GetPpppResponse(reply) == 0x01;
        }

        public void SendScpHangup()
        { 
            var hangup = new List<byte>() { 0x01, 0x01, 0x04 }; // disables SCP and allows the PC interface to use the programmer's serial port as normal. 
            // With skipResponse true, the call returns after the send and the 100 ms pause, and
            // always returns null.
            SendPacket(hangup.ToArray(), true); // don't wait for response
        }

        public bool WriteCard(WriteCardMsg writeCardMsg)
        {
            List<byte> scpData = new();
            scpData.Add(0x01); // data flag is 1
            scpData.Add(0x0B); // write new card command
            // Payload is 13 bytes: flag, command, format, site code and card number each low byte
            // first, then six zero bytes. For example, site code 300 (0x012C) is sent as 0x2C,
            // 0x01, and card number 12345 (0x3039) as 0x39, 0x30.
            scpData.Add((byte)writeCardMsg.CardFormat);
            scpData.Add((byte)(writeCardMsg.SiteCode));
            scpData.Add((byte)(writeCardMsg.SiteCode >> 8));
            scpData.Add((byte)(writeCardMsg.CardNumber));
            scpData.Add((byte)(writeCardMsg.CardNumber >> 8));
            scpData.Add((byte)0x00);
            scpData.Add((byte)0x00);
            scpData.Add((byte)0x00);
            scpData.Add((byte)0x00);
            scpData.Add((byte)0x00);
            scpData.Add((byte)0x00);

            List<byte> data = new();
            data.Add(0x78); // this is SPI data
            data.Add((byte)scpData.Count); // this is length of data
            data.AddRange(scpData);
            var reply = SendPacket(data.ToArray(), false) ;

            return ScpProtocol.GetPpppResponse(reply) == 0x01;
        }

        public bool WriteDefaultConfigCard()
        {
            List<byte> scpData = new();
            // Fixed three-byte payload; nothing from the caller changes it.
            scpData.Add(0x08); // write reader configuration
            scpData.Add(0x01); // reader protocol 1
            scpData.Add(0x05); // reader type, access controller, proximity

            List<byte> data = new();
            data.Add(0x78); // this is SPI data
            data.Add((byte)scpData.Count); // this is length of data
            data.AddRange(scpData);
            var reply = SendPacket(data.ToArray(), false);

            return ScpProtocol.GetPpppResponse(reply) == 0x01;
        }

        public bool WriteReaderConfigCard(WriteConfigCardMsg writeConfigCardMsg)
        {
            List<byte> scpData = new();
            scpData.Add(0x08); // write reader configuration
            scpData.Add(0x0B); // write modified configuration
            scpData.Add(0x04); // reader option card

            // Some bits are set when a flag is false (ValidCardBeep, ReaderOptionCard,
            // ValidCardLedFlash) and others when it is true or non-zero. ProcessCardRead uses the
            // same bit sense when it reads a configuration back.
            var option = 0;
            if (!writeConfigCardMsg.ValidCardBeep) option |= 1;
            if (writeConfigCardMsg.Watchdog) option |= 2;
            if (!writeConfigCardMsg.ReaderOptionCard) option |= 4;
            if (writeConfigCardMsg.OnlineRedLedOptions != 0) option |= 8;
            if (writeConfigCardMsg.OnlineBlueLedOptions != 0) option |= 16;
            if (writeConfigCardMsg.OfflineLedOptions != 0) option |= 32;
            if (!writeConfigCardMsg.ValidCardLedFlash) option |= 64;

            // ProtocolOptions goes into the reader byte as is. ReaderOptions is masked to 3 bits
            // at bits 2 to 4, security mode sets bit 5, and EgressControl is masked to 2 bits at
            // bits 6 and 7. For example, protocol 1, reader options 2, security mode 1 and egress
            // 1 give 1 | 8 | 32 | 64 = 105 (0x69).
            var reader = writeConfigCardMsg.ProtocolOptions;
            reader |= ((writeConfigCardMsg.ReaderOptions & 7) << 2);
            if (writeConfigCardMsg.SecurityMode != 0) reader |= 32;
            reader |= ((writeConfigCardMsg.EgressControl & 3) << 6);

            scpData.Add((byte)option);
            scpData.Add((byte)reader);
            scpData.Add((byte)0x00); // not scp
            scpData.Add((byte)0x00); // not scp
            scpData.Add((byte)0x00); // not scp
            scpData.Add((byte)0x00); // not scp
            scpData.Add((byte)0x00); // not scp
            scpData.Add((byte)0x00); // not scp
            scpData.Add((byte)0x00); // not scp
            // Only the low byte of ReaderAddress is sent.
            scpData.Add((byte)writeConfigCardMsg.ReaderAddress);

            List<byte> data = new();
            data.Add(0x78); // this is SPI data
            data.Add((byte)scpData.Count); // this is length of data
            data.AddRange(scpData);
            var reply = SendPacket(data.ToArray(), false);

            return ScpProtocol.GetPpppResponse(reply) == 0x01;

        }

        public bool SendSecuritySiteSettings(ProgrammerSettings sendSettingsMsg)
        {
            // Always 45 bytes: the mode byte, four security code bytes, then ten site code slots
            // of four bytes each.
            List<byte> scpData = new();

            scpData.Add(0x01); //security mode 1
            scpData.Add((byte)sendSettingsMsg.CardSecurityCode1);
            scpData.Add((byte)sendSettingsMsg.CardSecurityCode2);
            scpData.Add((byte)sendSettingsMsg.CardSecurityCode3);
            scpData.Add((byte)sendSettingsMsg.CardSecurityCode4);

            // sitecode mode 1, max of 10 sitecode limits
            for (int i = 0; i < 10; i++)
            {
                int min = 0;
                int max = 0;

                if (i < sendSettingsMsg.SiteCodeLimits.Count())
                {
                    min = sendSettingsMsg.SiteCodeLimits.ElementAt(i).Minimum;
                    max = sendSettingsMsg.SiteCodeLimits.ElementAt(i).Maximum;
                }

                scpData.Add((byte)min);
                scpData.Add((byte)(min >> 8));
                scpData.Add((byte)max);
                scpData.Add((byte)(max >> 8));
            }

            // sending extended command for SCP extension command
            List<byte> data = new();
            data.Add(0x78); // this is SPI data
            // Outer length is 47: the 45 data bytes plus the command byte and the inner length
            // byte.
            data.Add((byte)(scpData.Count + 2)); // this is length of data (scpData.Count + command + scp extensionnn command len);
            data.Add(0x0a); // security site setting command
            data.Add((byte)(scpData.Count)); // this is length of data
            data.AddRange(scpData);

            var reply = SendPacket(data.ToArray(), false);

            return ScpProtocol.GetPpppResponse(reply) == 0x01;
        }

        /// <summary>
        /// Runs three steps in order and stops at the first one that fails: the unlocked settings,
        /// then the caller's settings, then the password lock command. Each step must get response
        /// code 0x01.
        /// </summary>
        public bool SendProgrammerSettings(ProgrammerSettings sendSettingsMsg)
        {
            // set programmer to password unlocked and default password
            var passwordUnlocked = new quadavan.ServiceCommon.Shared.ProgrammerSettings()
            {
                CardPasswordLock = false,
                CardSecurityCode1 = 0x00,
                CardSecurityCode2 = 0x00,
                CardSecurityCode3 = 0x00,
                CardSecurityCode4 = sendSettingsMsg.CardSecurityCode4 > 0 ? 0x00 : 0x01,
                SiteCodeLimits = [], // empty list
            };

            var sendOk = SendSecuritySiteSettings(passwordUnlocked);
            if (sendOk)
            {
                // we need to send the security site setting again,
                // because sending card password lock command could
                // write the settings to flash
                sendOk = SendSecuritySiteSettings(sendSettingsMsg);

                if (sendOk)
                {
                    // send card password lock command to update the settings
                    List<byte> data = new();
                    data.Add(0x78); // this is SPI data
                    // Two data bytes follow: the lock command and its flag.
                    data.Add(((byte)2)); // this is length of data
                    data.Add(0x10); // card password lock command
                    data.Add((byte)(sendSettingsMsg.CardPasswordLock ? 0x01 : 0x00)); // card password lock flag
                    var reply = SendPacket(data.ToArray(), false);

                    sendOk = ScpProtocol.GetPpppResponse(reply) == 0x01;
                }
            }

            return sendOk;
        }

        public bool WriteProgrammerConfigCard(ProgrammerSettings sendSettingsMsg)
        {
            // Payload is 9 bytes: command 0x06, four security codes, then one site code minimum
            // and maximum, low byte first.
            List<byte> scpData = new();

            scpData.Add(0x06); // Write Security and Site Code Limit Configuration
            scpData.Add((byte)sendSettingsMsg.CardSecurityCode1);
            scpData.Add((byte)sendSettingsMsg.CardSecurityCode2);
            scpData.Add((byte)sendSettingsMsg.CardSecurityCode3);
            scpData.Add((byte)sendSettingsMsg.CardSecurityCode4);

            int min = 0;
            int max = 0;

            if (sendSettingsMsg.SiteCodeLimits.Count > 0) // can handle only on sitecode limit
            {
                // Only the first limit is sent, and an empty list sends 0 to 0.
                min = sendSettingsMsg.SiteCodeLimits.ElementAt(0).Minimum;
                max = sendSettingsMsg.SiteCodeLimits.ElementAt(0).Maximum;
            }

            scpData.Add((byte)min);
            scpData.Add((byte)(min >> 8));
            scpData.Add((byte)max);
            scpData.Add((byte)(max >> 8));

            // Write Programmer Config Card Command
            List<byte> data = new();
            data.Add(0x78); // this is SPI data
            // Outer length is 11: the 9 data bytes plus the command byte and the inner length
            // byte.
            data.Add((byte)(scpData.Count + 2)); // this is length of data scpData.Count + command + scp extensionnn command len
            data.Add(0x08); // reader programmer site code control command
            data.Add((byte)(scpData.Count)); // this is length of data
            data.AddRange(scpData);
            var reply = SendPacket(data.ToArray(), false);

            return ScpProtocol.GetPpppResponse(reply) == 0x01;
        }

        public bool UpdateConnectionPassword(string connectionPassword)
        {
            // The length byte is taken from the converted list, so it matches however many bytes
            // ConvertStrToBCD returns.
            var passwordBCD = ScpProtocol.ConvertStrToBCD(connectionPassword, 10);

            List<byte> data = new();
            // Unlike the card commands, this payload is not wrapped in the 0x78 SPI envelope.
            data.Add(0x4a); // set revised password
            data.Add((byte)(passwordBCD.Count));
            data.AddRange(passwordBCD);

            var reply = SendPacket(data.ToArray(), false);

            return ScpProtocol.GetPpppResponse(reply) == 0x01;
        }

        public bool KeepAlive()
        {
            // Sends a poll frame, so the result is false on timeout as well as when the reply code
            // is 0x09.
            var reply = SendPacket(null, false);

            return reply != null && ScpProtocol.GetPpppResponse(reply) != 0x09; // quitting
        }

        public ResponseMsg? PollForResponse()
        {
            ResponseMsg? cardResponse = null;

            var reply = SendPacket(null, false);

            // Only a reply with response code 0x00 and 0x79 at byte 3 is decoded. A timeout or any
            // other reply returns null, which means nothing to report.
            if (reply != null && ScpProtocol.GetPpppResponse(reply) == 0x00 && reply[3] == 0x79)
            {
                var replyCode = reply[5];
                // All three codes report OperationOk, but ProcessCardRead builds a Result only for
                // 0x13 and 0x17, so a 0x14 reply carries a null Result.
                if (replyCode == 0x13 || replyCode == 0x14 || replyCode == 0x17) // Card found or Remote SPI data from programmer
                {
                    cardResponse = new ResponseMsg()
                    {
                        ResponseCode = (int)ScpResponseStatus.OperationOk,
                        Result = ProcessCardRead(reply)
                    };
                }
                else if (replyCode == 0x1b) // Requested Settings
                {
                    cardResponse = new ResponseMsg()
                    {
                        ResponseCode = (int)ScpResponseStatus.OperationOk
                    };
                    var settings = ProcessProgrammerSettings(reply);

                    if (settings != null)
                        cardResponse.Result = JsonSerializer.Serialize(settings);
                }
                else
                {
                    // Any other reply code is passed through as the ResponseCode, with no Result.
                    cardResponse = new ResponseMsg()
                    {
                        ResponseCode = replyCode
                    };
                }
            }

            return cardResponse;
        }

        private quadavan.ServiceCommon.Shared.ProgrammerSettings? ProcessProgrammerSettings(byte[] packet)
        {
            quadavan.ServiceCommon.Shared.ProgrammerSettings? sendSettingsMsg = new();

            // Security codes are read from bytes 7 to 10 and the lock flag from byte 11, where any
            // non-zero value means locked.
            sendSettingsMsg.CardSecurityCode1 = ScpProtocol.GetByte(packet, 7, 0);
            sendSettingsMsg.CardSecurityCode2 = ScpProtocol.GetByte(packet, 8, 0);
            sendSettingsMsg.CardSecurityCode3 = ScpProtocol.GetByte(packet, 9, 0);
            sendSettingsMsg.CardSecurityCode4 = ScpProtocol.GetByte(packet, 10, 0);
            sendSettingsMsg.CardPasswordLock = ScpProtocol.GetByte(packet, 11, 0) > 0;

            // Byte 6 gives the data length, and after 5 fixed bytes each limit takes 4. For
            // example, a length of 13 gives (13 - 5) / 4 = 2 limits, read from bytes 12 to 15 and
            // 16 to 19.
            int count = (packet.ElementAt(6) - 5) / 4;
            sendSettingsMsg.SiteCodeLimits = new List<SiteCodeLimit>();

            for (int i = 0; i < count; i++)
            {
                // Minimum and maximum are each two bytes, low byte first.
                var min = packet.ElementAt(12 + (i * 4)) | (packet.ElementAt(13 + (i * 4)) << 8);
                var max = packet.ElementAt(14 + (i * 4)) | (packet.ElementAt(15 + (i * 4)) << 8);

                sendSettingsMsg.SiteCodeLimits.Add(new SiteCodeLimit()
                {
                    Minimum = min,
                    Maximum = max,
                });
            }

            return sendSettingsMsg;
        }

        private string ProcessCardRead(byte[] packet)
        {
            string? cardRead = null;

            var replyCode = ScpProtocol.GetByte(packet, 5, 0);

            // Card found: a zero format byte at 7 maps to Galbevex27Bit and any other value to
            // Wiegand26Bit. Site code comes from bytes 8 and 9 and card number from 10 and 11, low
            // byte first; for example 0x2C, 0x01 gives 300.
            if (replyCode == 0x13)
            {
                cardRead = JsonSerializer.Serialize(new WriteCardMsg()
                {
                    CardFormat = (CardFormat)((ScpProtocol.GetByte(packet, 7, 0) == 0x00) ? 0x00 : 0x01),
                    SiteCode = packet.ElementAt(8) | (packet.ElementAt(9) << 8),
                    CardNumber = packet.ElementAt(10) | (packet.ElementAt(11) << 8),
                });
            }
            else if (replyCode == 0x17)
            {
                // read reader configuration
                var config = new WriteConfigCardMsg();


                // Option bits are decoded with the same sense WriteReaderConfigCard uses when it
                // encodes them. Bit 7 is cleared to mean the night light is on.
                var option = ScpProtocol.GetByte(packet, 11, 0);

                config.ValidCardBeep = ((option & 1) == 0);
                config.Watchdog = ((option & 2) > 0);
                config.ReaderOptionCard = ((option & 4) == 0);
                config.OnlineRedLedOptions = ((option & 8) > 0) ? 1 : 0;
                config.OnlineBlueLedOptions = ((option & 16) > 0) ? 1 : 0;
                config.OfflineLedOptions = ((option & 32) > 0) ? 1 : 0;
                config.ValidCardLedFlash = ((option & 64) == 0);
                config.NightLightLed = ((option & 128) == 0);

                // Reader byte: bits 0 and 1 are the protocol, bits 2 to 4 the relay options, bit 5
                // the security mode, and bits 6 and 7 the egress control.
                byte reader = ScpProtocol.GetByte(packet, 12, 0);
                config.ProtocolOptions = reader & 3; // bit 0,1
                config.RelaylOptions = (reader >> 2) & 7; // bit 2,3,4
                config.SecurityMode = (reader & 32) > 0 ? 1 : 0; // bit 5
                config.EgressControl = (reader >> 6) & 3; // bit 6, 7

                config.ReaderAddress = ScpProtocol.GetByte(packet, 20, 0);

                cardRead = JsonSerializer.Serialize(config);
            }

            // Null for any reply code other than 0x13 or 0x17.
            return cardRead;
        }
    }
}
