/*
 * Talks to a card programmer over a serial port. Each request is wrapped as header, payload, two
 * CRC bytes and a sync follower, then written to the port, and the caller blocks until a reply
 * packet arrives or the timeout passes. Replies come in on the port's DataReceived thread, which
 * buffers bytes, pulls out complete packets and hands the latest one to the waiting sender through
 * a ManualResetEvent. The public operations build a payload and go through SendPacket, and most of
 * them count a GetPpppResponse value of 1 as success. All calls share one event and one reply
 * slot, so they have to be made one at a time.
 */
using ScpEngine.Messages;
using quadavan.ServiceCore.Shared;
using ScpEngine.Utility;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ScpEngine
{
    /// <summary>
    /// Opens the given port in its constructor; nothing in this class closes the port or detaches
    /// the DataReceived handler, so that stays with whoever supplied the port.
    /// </summary>
    class ScpSerialDriver : IScpProtocol
    {

        private readonly SerialPort _serialPort;
        private readonly string _connectionPassword;
        private readonly IScpLog _scpLog;

        // Read buffer to hold incoming bytes
        private readonly byte[] _buffer;
        /// <summary>
        /// Last complete packet from the port. The receive thread writes it and SendPacket copies
        /// it after the event is signalled; each new packet replaces the previous one.
        /// </summary>
        private byte[]? _repliedMessage;
        /// <summary>
        /// Count of bytes in _buffer not yet consumed into a packet; the next read appends at this
        /// offset.
        /// </summary>
        private int _byteRead;

        private int _ackTimeout = 2000;  // waits for 2 sec
        /// <summary>
        /// ProcessPacket signals it when a packet arrives, and each SendPacket resets it; it stays
        /// signalled until the next reset.
        /// </summary>
        private ManualResetEvent _manualResetEvent = new ManualResetEvent(false);

        /// <summary>
        /// Stores a non-null password, attaches the receive handler, then opens the port. A failed
        /// Open does not throw: it logs the exception together with the port settings and sets
        /// CommState.Error, and later sends on this instance fail and are logged as not open.
        /// </summary>
        public ScpSerialDriver(IScpLog scpLog, SerialPort serialPort, string connectionPassword)
        {
            _connectionPassword = string.IsNullOrEmpty(connectionPassword) ? string.Empty : connectionPassword;
            _scpLog = scpLog;
            _serialPort = serialPort;
            // Subscribed before Open, so bytes that arrive as soon as the port opens reach the
            // handler.
            _serialPort.DataReceived += SerialPort_DataReceived; ;
            try
            {
                _serialPort.Open();
            }
            catch (Exception ex)
            {
                _scpLog.LogMessage(
                                        $"Port: {_serialPort.PortName}\r\n" +
                                        $"Exception: {ex.GetType().FullName}\r\n" +
                                        $"Message: {ex.Message}\r\n" +
                                        $"HResult: 0x{ex.HResult:X8}\r\n" +
                                        $"BaudRate: {_serialPort.BaudRate}\r\n" +
                                        $"Parity: {_serialPort.Parity}\r\n" +
                                        $"DataBits: {_serialPort.DataBits}\r\n" +
                                        $"StopBits: {_serialPort.StopBits}\r\n" +
                                        $"Handshake: {_serialPort.Handshake}\r\n" +
                                        $"DtrEnable: {_serialPort.DtrEnable}\r\n" +
                                        $"RtsEnable: {_serialPort.RtsEnable}\r\n" +
                                        $"Details: {ex}"
                                        , LogType.LogInfo);
                _scpLog.SetCommState(CommState.Error);
            }

            // 1024 bytes of receive space; _byteRead starting at zero means the buffer is empty.
            _buffer = new byte[1024];
            _byteRead = 0;
        }

        /// <summary>
        /// Runs on the serial port's event thread each time bytes arrive. It appends the available
        /// bytes to _buffer, asks ExtractPacket for a packet from the buffered bytes, drops the
        /// consumed bytes from the count and passes any packet it finds to ProcessPacket.
        /// </summary>
        private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // Appends after the bytes already held and asks for no more than the free space, so
            // the read stays inside the 1024-byte array.
            int bytesRead = _serialPort.Read(_buffer, _byteRead, _buffer.Length - _byteRead);

            if (bytesRead > 0)
            {
                _byteRead += bytesRead;
            
                // Try to extract packet(s)
                List<byte> packet = ScpProtocol.ExtractPacket(_buffer, _byteRead, out int bytesConsumed);
                // From here on, _byteRead counts only the bytes after the consumed prefix.
                _byteRead -= bytesConsumed;

                if (packet != null)
                {
                    ProcessPacket(packet.ToArray());

                    // Shift leftover data back to start of buffer if needed
                    if(bytesConsumed > 0 && _byteRead > 0)
                    {
                        // Example: with 20 bytes buffered and 12 consumed, _byteRead is 8; bytes
                        // 12 to 19 move to positions 0 to 7 so the next read appends at 8.
                        byte[] leftover = new byte[_byteRead];
                        Array.Copy(_buffer, bytesConsumed, leftover, 0, _byteRead);
                        Array.Copy(leftover, 0, _buffer, 0, _byteRead);
                    }
                }
            }
        }

        /// <summary>
        /// Publishes the packet as the latest reply and wakes the SendPacket call waiting on the
        /// event; the same array is kept, and SendPacket returns a copy of it.
        /// </summary>
        void ProcessPacket(byte[] packet)
        {
            var response = ScpProtocol.GetPpppResponse(packet);
            _repliedMessage = packet;
            // Set after _repliedMessage is assigned, so a woken sender reads this packet and not
            // an older one.
            _manualResetEvent.Set();
        }

        /// <summary>
        /// Sends the open-connection packet built from the constructor's password. Any non-empty
        /// reply within the timeout counts as success, because its content is not checked; a
        /// timeout gives false.
        /// </summary>
        public bool OpenConnection()
        {
            _scpLog.LogMessage("Open connection to card programmer", LogType.LogInfo);

            List<byte> data = ScpProtocol.BuildOpenConnectionPacket(_connectionPassword);

            var response = SendPacket(data.ToArray(), skipResponse: false);

            if (response != null && response.Length > 0)
                return true;
            else 
                return false;
        }

        /// <summary>
        /// Builds a packet of the given type with no payload: the header, a CRC over the header
        /// (low byte, then high byte) and the sync follower.
        /// </summary>
        private void SendNullAcknowledge(ScpProtocol.ProtocolHeaderType type)
        {
            List<byte> ack = new List<byte>();
            ScpProtocol.BuildHeader(ack, type);

            var crc = ScpProtocol.ComputeCRC(ack.ToArray());
            ack.Add((byte)crc);
            ack.Add((byte)(crc >> 8));

            ScpProtocol.AddSyncFollower(ack);

            this.SendSerialData(ack.ToArray(), 0, ack.Count);

            return;
        }

        /// <summary>
        /// Writes raw bytes without throwing. If the port is closed or Write throws, the failure is
        /// logged and the state moves to Error; the caller gets no other sign of it.
        /// </summary>
        void SendSerialData(byte[] data, int offset, int len)
        {
            bool written = false;
            string exception_message = "";
            try
            { 
               if (_serialPort.IsOpen)
                {
                    _serialPort.Write(data, offset, len);
                    written = true;
                }
                else
                {
                    written = false;
                }
            }
            catch (Exception ex)
            {
                exception_message = ex.Message;
                written = false;
            }
            finally
            {
                // Placed in finally so the closed-port branch and the caught exception reach the
                // same logging; an empty message means the port was closed and Write was never
                // tried.
                if (!written)
                {
                    if (string.IsNullOrEmpty(exception_message))
                    {
                        exception_message = _serialPort.PortName + " is not open";
                    }

                    _scpLog.LogMessage("Failed to send serial data: " + exception_message, LogType.LogInfo);
                    _scpLog.SetCommState(CommState.Error);
                }
            }
        }

        /// <summary>
        /// Sends one request and, unless skipResponse is set, waits up to _ackTimeout for a reply.
        /// Non-null data is wrapped as a Command packet; null sends a bare Poll. Returns a copy of
        /// the reply, or null on timeout or when skipResponse is true. Every call ends with a
        /// blocking 100 ms pause.
        /// </summary>
        public byte[]? SendPacket(byte[]? data, bool skipResponse = false)
        {
            byte[]? response = null;
            // Reset before sending, so a packet that arrived earlier cannot satisfy this call's
            // wait.
            _manualResetEvent.Reset();

            if (data != null)
            {
                //build packet
                var packet = new List<byte>();
                ScpProtocol.BuildHeader(packet, ScpProtocol.ProtocolHeaderType.Command);
                packet.AddRange(data);
                // The CRC covers header and payload and is appended low byte first, so 0x1234 goes
                // out as 0x34 then 0x12, ahead of the sync follower.
                var crc = ScpProtocol.ComputeCRC(packet.ToArray());
                packet.Add((byte)crc);
                packet.Add((byte)(crc >> 8));
                ScpProtocol.AddSyncFollower(packet);

                SendSerialData(packet.ToArray(), 0, packet.Count);
            }
            else
            {
                // KeepAlive and PollForResponse reach this branch by passing null.
                SendNullAcknowledge(ScpProtocol.ProtocolHeaderType.Poll);
            }

            if (!skipResponse)
            {
                //wait for response
                if (_manualResetEvent.WaitOne(_ackTimeout))
                {
                    // Copied so the caller does not get the array the receive thread holds as
                    // _repliedMessage.
                    response = new byte[_repliedMessage!.Length];
                    Array.Copy(_repliedMessage, response, _repliedMessage.Length);
                }
            }

            // Fixed pause after every request, answered or not, before the method returns and the
            // next request can go out.
            Task.Delay(100).Wait();

            return response;
        }

        /// <summary>
        /// Uses the envelope shared by the card-programmer requests below: message type byte,
        /// payload length byte, then the payload, here the single command byte. Success means
        /// GetPpppResponse returns 1.
        /// </summary>
        public bool SendGenericCommand(byte command)
        {
            List<byte> payload = new List<byte>();
            payload.Add(command);

            List<byte> messageToSend = new List<byte>();
            messageToSend.Add((byte)ScpProtocol.MessageType.ProprietaryGenericApplication);
            messageToSend.Add((byte)payload.Count);
            messageToSend.AddRange(payload);

            var result = SendPacket(messageToSend.ToArray());

            var success = ScpProtocol.GetPpppResponse(result) == 1;

            return success;
        }
        /// <summary>
        /// Does not wait for a reply, so the caller cannot tell whether the device got the hangup;
        /// the call still takes the 100 ms pause.
        /// </summary>
        public void SendScpHangup()
        {
            // send a SCP Hangup
            List<byte> payload = new List<byte>() { (byte)ScpProtocol.MessageType.Scp, 1, (byte)ScpProtocol.ScpCommand.Hangup };
            SendPacket(payload.ToArray(), skipResponse:true);
        }

        /// <summary>
        /// Encodes a card write as 13 payload bytes: operation, length constant, format, then site
        /// code and card number as 16-bit little-endian values, then six zero bytes for the date
        /// and PIN fields. True only when GetPpppResponse gives 1.
        /// </summary>
        public bool WriteCard(WriteCardMsg writeCardMsg)
        {
            List<byte> payload = new List<byte>();
            payload.Add((byte)ScpProtocol.CardProgOperation.WriteCard);
            payload.Add((byte)ScpProtocol.CardProgOperation.WriteCardLength);
            payload.Add((byte)writeCardMsg.CardFormat);
            // Only the low 16 bits are sent: site code 300 (0x012C) goes out as 0x2C then 0x01,
            // and a value above 65535 loses its upper bits.
            payload.Add((byte)writeCardMsg.SiteCode);
            payload.Add((byte)(writeCardMsg.SiteCode >> 8));
            // Card number 1234 (0x04D2) goes out as 0xD2 then 0x04.
            payload.Add((byte)writeCardMsg.CardNumber);
            payload.Add((byte)(writeCardMsg.CardNumber >> 8));
            payload.Add(0);  // START DATE:  The date as days since 1/1/1904.
            payload.Add(0);  // START DATE:  The date as days since 1/1/1904.
            payload.Add(0);  // EXPIRY DATE: The date as days since 1/1/1904.
            payload.Add(0);  // EXPIRY DATE: The date as days since 1/1/1904.
            payload.Add(0);  // PIN CODE:    The cards special function key code.
            payload.Add(0);  // PIN CODE:    The cards special function key code.

            List<byte> messageToSend = new List<byte>();
            messageToSend.Add((byte)ScpProtocol.MessageType.ProprietaryGenericApplication);
            // The length byte counts only the payload, 13 here, and not the type byte or itself.
            messageToSend.Add((byte)payload.Count);
            messageToSend.AddRange(payload);

            var result = SendPacket(messageToSend.ToArray());

            var response = ScpProtocol.GetPpppResponse(result);

            return response == 1;
        }

        /// <summary>
        /// Sends a three-byte payload: operation, length constant, ResetToDefault. True only when
        /// GetPpppResponse gives 1.
        /// </summary>
        public bool WriteDefaultConfigCard()
        {
            List<byte> payload = new List<byte>();
            payload.Add((byte)ScpProtocol.CardProgOperation.ReaderDefaultConfiguration);
            payload.Add((byte)ScpProtocol.CardProgOperation.ReaderDefaultConfigurationLength);
            payload.Add((byte)ScpProtocol.ReaderConfigurationCmd.ResetToDefault);

            List<byte> messageToSend = new List<byte>();
            messageToSend.Add((byte)ScpProtocol.MessageType.ProprietaryGenericApplication);
            messageToSend.Add((byte)payload.Count);
            messageToSend.AddRange(payload);

            var result = SendPacket(messageToSend.ToArray());

            var response = ScpProtocol.GetPpppResponse(result);

            return response == 1;
        }

        /// <summary>
        /// Packs the reader settings into two option bytes, seven zero bytes and the reader
        /// address, 13 payload bytes in all. ProcessCardRead decodes the same bit positions when a
        /// config card is read back.
        /// </summary>
        public bool WriteReaderConfigCard(WriteConfigCardMsg writeConfigCardMsg)
        {
            List<byte> payload = new List<byte>();
            payload.Add((byte)ScpProtocol.CardProgOperation.ReaderConfiguration);
            payload.Add((byte)ScpProtocol.CardProgOperation.ReaderConfigurationLength);
            payload.Add((byte)ScpProtocol.ReaderConfigurationCmd.ConfigurationOptions);

            // Byte 1: bits 0, 2 and 6 are set when beep, reader option card and LED flash are off;
            // bit 1 is set when watchdog is on, and bits 3 to 5 when an LED option is non-zero.
            // Example: beep on, watchdog on, option card on, LED flash off and all LED options 0
            // give 0x42.
            int readerOptionByte1 = 0;
            if (!writeConfigCardMsg.ValidCardBeep) readerOptionByte1 |= (1 << 0);
            if (writeConfigCardMsg.Watchdog) readerOptionByte1 |= (1 << 1);
            if (!writeConfigCardMsg.ReaderOptionCard) readerOptionByte1 |= (1 << 2);
            if (writeConfigCardMsg.OnlineRedLedOptions != 0) readerOptionByte1 |= (1 << 3);


            if (writeConfigCardMsg.OnlineBlueLedOptions != 0) readerOptionByte1 |= (1 << 4);
            if (writeConfigCardMsg.OfflineLedOptions != 0) readerOptionByte1 |= (1 << 5);
            if (!writeConfigCardMsg.ValidCardLedFlash) readerOptionByte1 |= (1 << 6);

            // Byte 2: ProtocolOptions in the low bits, ReaderOptions masked to 3 bits at bits 2 to
            // 4, the security flag at bit 5, and EgressControl masked to 2 bits at bits 6 and 7.
            // Example: protocol 1, reader options 2, security on and egress 3 give 1 + 8 + 32 +
            // 192 = 0xE9.
            int readerOptionByte2 = 0;
            readerOptionByte2 |= writeConfigCardMsg.ProtocolOptions;
            readerOptionByte2 |= (writeConfigCardMsg.ReaderOptions & 0x7) << 2;
            if (writeConfigCardMsg.SecurityMode != 0) readerOptionByte2 |= (1 << 5);
            readerOptionByte2 |= (writeConfigCardMsg.EgressControl & 0b11) << 6;

            payload.Add((byte)readerOptionByte1);
            payload.Add((byte)readerOptionByte2);
            payload.Add(0);  //UNRESTRICTED_READER_TIME_ZONE_INDEX
            payload.Add(0);  //SECURE_STATE_READER_MODE
            payload.Add(0);  //SECURE_STATE_READER_MODE
            payload.Add(0);  //SECURE_STATE_READER_REX
            payload.Add(0);  //ACCESS_DENIED_ATTEMPT_COUNT
            payload.Add(0);  //SYSTEM_STATE_MODE_INDEX
            payload.Add(0);  // LOCK/UNLOCK
            // The reader address is the last byte and is cut to 8 bits.
            payload.Add((byte)writeConfigCardMsg.ReaderAddress);

            List<byte> messageToSend = new List<byte>();
            messageToSend.Add((byte)ScpProtocol.MessageType.ProprietaryGenericApplication);
            messageToSend.Add((byte)payload.Count);
            messageToSend.AddRange(payload);

            var result = SendPacket(messageToSend.ToArray());

            var response = ScpProtocol.GetPpppResponse(result);

            return response== 1;
        }

        /// <summary>
        /// Sends the security codes and site code ranges as one message. The payload is a leading
        /// 1, the four codes as single bytes, then ten 4-byte slots, each a little-endian minimum
        /// and maximum, 45 bytes in all. Limits past the tenth are not sent.
        /// </summary>
        public bool SendSecuritySiteSettings(ProgrammerSettings sendSettingsMsg)
        {
            List<byte> payload = new List<byte>();
            payload.Add((byte)1);
            payload.Add((byte)sendSettingsMsg.CardSecurityCode1);
            payload.Add((byte)sendSettingsMsg.CardSecurityCode2);
            payload.Add((byte)sendSettingsMsg.CardSecurityCode3);
            payload.Add((byte)sendSettingsMsg.CardSecurityCode4);
            for (int i = 0; i < 10; i++)
            {
                int sitecode_min = 0;
                int sitecode_max = 0;
                // Example: two limits fill slots 0 and 1, and slots 2 to 9 go out as zeros.
                if (i < sendSettingsMsg.SiteCodeLimits.Count)
                {
                    sitecode_min = sendSettingsMsg.SiteCodeLimits.ElementAt(i).Minimum;
                    sitecode_max = sendSettingsMsg.SiteCodeLimits.ElementAt(i).Maximum;
                }
                payload.Add((byte)sitecode_min);
                payload.Add((byte)(sitecode_min >> 8));
                payload.Add((byte)sitecode_max);
                payload.Add((byte)(sitecode_max >> 8));
            }

            var messageToSend = new List<byte>();
            messageToSend.Add((byte)ScpProtocol.MessageType.ProprietaryGenericApplication);
            // The outer length is the payload plus 2 because the two bytes after it, 10 and the
            // inner length, are counted too; the message is type, 47, 10, 45, then the payload.
            messageToSend.Add((byte)(payload.Count + 2));
            messageToSend.Add((byte)10);
            messageToSend.Add((byte)payload.Count);
            messageToSend.AddRange(payload);

            var responseBytes = SendPacket(messageToSend.ToArray());

            var response = ScpProtocol.GetPpppResponse(responseBytes);

            return response == 1;
        }

        /// <summary>
        /// Applies the settings in up to three steps and stops at the first failure: a cleared
        /// settings message with zero codes and no site limits, then the real settings, then the
        /// password-protected-site flag. The cleared fourth code is 1 when the new one is zero or
        /// less and 0 otherwise, so it always differs from the new value: new 5 sends 0, new 0
        /// sends 1.
        /// </summary>
        public bool SendProgrammerSettings(ProgrammerSettings sendSettingsMsg)
        {
            // disable the password protected site option first, before sending the new settings
            var response = SendSecuritySiteSettings(new ProgrammerSettings
            {
                CardPasswordLock = false,
                CardSecurityCode1 = 0,
                CardSecurityCode2 = 0,
                CardSecurityCode3 = 0,
                CardSecurityCode4 = (sendSettingsMsg.CardSecurityCode4 <= 0 ? 1 : 0),
                SiteCodeLimits = new List<SiteCodeLimit>()
            });

            if (response)
            {
                // send the new programmer settings
                response = SendSecuritySiteSettings(sendSettingsMsg);

                if (response)
                {
                    //send the enable/disable card cannot be programmed at password protected site option
                    var messageToSend = new List<byte>();
                    messageToSend.Add((byte)ScpProtocol.MessageType.ProprietaryGenericApplication);
                    messageToSend.Add((byte)ScpProtocol.CardProgOperation.PwProtectedSiteOnly);  //card programmer protocol command 2
                    messageToSend.Add((byte)ScpProtocol.PasswordProtectedSiteOnly.PasswordCmd);  //card programmer protocol command 16
                    // The last byte carries CardPasswordLock as 1 or 0; this step is sent only if
                    // both settings messages succeeded.
                    messageToSend.Add((byte)(sendSettingsMsg.CardPasswordLock ? 1 : 0));  //enable the card error cannot be programmed option

                    response = ScpProtocol.GetPpppResponse(SendPacket(messageToSend.ToArray())) == 1;
                }
            }

            return response;
        }

        /// <summary>
        /// Writes a config card carrying the four security codes and only the first site code
        /// range; with no limits both bounds go out as 0. The 9-byte payload is wrapped as type,
        /// 11, 8, 9, then the payload, and the outer length again counts the two bytes that follow
        /// it.
        /// </summary>
        public bool WriteProgrammerConfigCard(ProgrammerSettings sendSettingsMsg)
        {
            List<byte> payload = new List<byte>();
            payload.Add((byte)ScpProtocol.CardProgOperation.ProgrammerConfiguration);
            payload.Add((byte)sendSettingsMsg.CardSecurityCode1);
            payload.Add((byte)sendSettingsMsg.CardSecurityCode2);
            payload.Add((byte)sendSettingsMsg.CardSecurityCode3);
            payload.Add((byte)sendSettingsMsg.CardSecurityCode4);

            int sitecode_min = 0;
            int sitecode_max = 0;
            if (sendSettingsMsg.SiteCodeLimits.Count > 0)
            {
                sitecode_min = sendSettingsMsg.SiteCodeLimits.ElementAt(0).Minimum;
                sitecode_max = sendSettingsMsg.SiteCodeLimits.ElementAt(0).Maximum;
            }
            payload.Add((byte)sitecode_min);
            payload.Add((byte)(sitecode_min >> 8));
            payload.Add((byte)sitecode_max);
            payload.Add((byte)(sitecode_max >> 8));

            List<byte> messageToSend = new List<byte>();
            messageToSend.Add((byte)ScpProtocol.MessageType.ProprietaryGenericApplication);
            messageToSend.Add((byte)(payload.Count + 2));
            messageToSend.Add((byte)8);
            messageToSend.Add((byte)payload.Count);
            messageToSend.AddRange(payload);

            var response = SendPacket(messageToSend.ToArray());

            var result = ScpProtocol.GetPpppResponse(response);
            return result == 1;
        }

        /// <summary>
        /// Converts the password to BCD, up to MaxConnectionPasswordLength, and sends it as type,
        /// length, then the digits. OpenConnection keeps using the constructor's password, since
        /// _connectionPassword is readonly.
        /// </summary>
        public bool UpdateConnectionPassword(string connectionPassword)
        {
            List<byte> pass_bcd = ScpProtocol.ConvertStrToBCD(connectionPassword, ScpProtocol.MaxConnectionPasswordLength);

            List<byte> messagetoSend = new List<byte>();
            messagetoSend.Add((byte)ScpProtocol.MessageType.UpdateConnectionPassword);
            messagetoSend.Add((byte)pass_bcd.Count);
            messagetoSend.AddRange(pass_bcd);

            return (ScpProtocol.GetPpppResponse(SendPacket(messagetoSend.ToArray())) == 1);
        }

        /// <summary>
        /// Polls the device and returns true when a reply arrives and GetPpppResponse is anything
        /// but 9. A timeout also gives false, so the result alone does not separate a silent device
        /// from that reply.
        /// </summary>
        public bool KeepAlive()
        {
            var response = SendPacket(null);

            if (response!= null && ScpProtocol.GetPpppResponse(response) != 9) // protocol mismatch
                return true;
            else
                return false;
        }

        /// <summary>
        /// Polls and turns the reply into a ResponseMsg. Only a reply whose GetPpppResponse equals
        /// the Response header type and whose byte 3 is 121 is used; any other reply, or a timeout,
        /// returns null.
        /// </summary>
        public ResponseMsg?  PollForResponse()
        {
            ResponseMsg? responseMsg = null;

            var response = SendPacket(null);

            if (response != null)
            {
                if (ScpProtocol.GetPpppResponse(response) == (byte)ScpProtocol.ProtocolHeaderType.Response && response[3] == 121)
                {
                    // The byte at DataIndex.Data decides the handling: write, overwrite and read
                    // codes carry card JSON, ReadSetting carries settings JSON, and any other code
                    // is passed on as ResponseCode with no Result.
                    byte response_code = response[(int)ScpProtocol.DataIndex.Data];
                    if (response_code == (byte)ScpProtocol.CardProgResponseCode.WriteCard ||
                        response_code == (byte)ScpProtocol.CardProgResponseCode.OverWriteCard ||
                        response_code == (byte)ScpProtocol.CardProgResponseCode.ReadCard)
                    {
                        responseMsg = new ResponseMsg()
                        {
                            ResponseCode = (int)ScpProtocol.ResponseCode.OperationOk,
                            Result = ProcessCardRead(response)
                        };
                    }
                    else if (response_code == (byte)ScpProtocol.CardProgResponseCode.ReadSetting)
                    {
                        responseMsg = new ResponseMsg()
                        {
                            ResponseCode = (int)ScpProtocol.ResponseCode.OperationOk,
                        };
                        // ProcessProgrammerSettings always returns an object, so Result is always
                        // set in this branch.
                        ProgrammerSettings? programmerSettings = ProcessProgrammerSettings(response);
                        if (programmerSettings != null)
                            responseMsg.Result = JsonSerializer.Serialize(programmerSettings);
                    }
                    else
                    {
                        responseMsg = new ResponseMsg()
                        {
                            ResponseCode = response_code
                        };
                    }
                }
            }

            return responseMsg;
        }

        /// <summary>
        /// Decodes a ReadSetting reply: security codes from bytes 7 to 10, the lock flag from byte
        /// 11, then site code ranges from byte 12 on. It always returns a new object.
        /// </summary>
        private ProgrammerSettings? ProcessProgrammerSettings(byte[] packet)
        {
            ProgrammerSettings programmerSettings = new ProgrammerSettings();
            programmerSettings.CardSecurityCode1 = ScpProtocol.GetByte(packet, 7, 0);
            programmerSettings.CardSecurityCode2 = ScpProtocol.GetByte(packet, 8, 0);
            programmerSettings.CardSecurityCode3 = ScpProtocol.GetByte(packet, 9, 0);
            programmerSettings.CardSecurityCode4 = ScpProtocol.GetByte(packet, 10, 0);
            programmerSettings.CardPasswordLock = ScpProtocol.GetByte(packet, 11, 0) > 0;
            // The range count is (byte 6 − 5) / 4 with integer division: 45 gives 10 ranges and 13
            // gives 2. Values below 9 give zero or a negative count, so the loop adds nothing.
            int noOfSiteCode = (packet.ElementAt(6) - 5) / 4;
            programmerSettings.SiteCodeLimits = new List<SiteCodeLimit>();
            for (int i = 0; i < noOfSiteCode; i++)
            {
                // Each range is two little-endian 16-bit values, so bytes 0x2C 0x01 0xF4 0x01 give
                // minimum 300 and maximum 500. The packet must hold every byte the count implies,
                // or ElementAt throws.
                int minValue = packet.ElementAt(12 + (i * 4)) | (packet.ElementAt(13 + (i * 4)) << 8);
                int maxValue = packet.ElementAt(14 + (i * 4)) | (packet.ElementAt(15 + (i * 4)) << 8);
                programmerSettings.SiteCodeLimits.Add(new SiteCodeLimit() { Minimum = minValue, Maximum = maxValue});

            }

            return programmerSettings;
        }

        /// <summary>
        /// Turns a card reply into JSON, chosen by the code at byte 5: a write reply becomes a
        /// WriteCardMsg and a read reply a WriteConfigCardMsg. An overwrite reply and any other
        /// code give null.
        /// </summary>
        private string? ProcessCardRead(byte[] packet)
        {
            string? result = null;
            var responseCode = ScpProtocol.GetByte(packet, 5, 0);
            if (responseCode == (byte)ScpProtocol.CardProgResponseCode.WriteCard)
            {
                // A format byte 7 of 0 maps to Tecom27Bit and any other value to Wiegand26Bit;
                // site code and card number are read little-endian from bytes 8-9 and 10-11.
                result = JsonSerializer.Serialize(new WriteCardMsg()
                {
                    CardFormat = (CardFormat)(ScpProtocol.GetByte(packet, 7, 0) == 0 ? (int)CardFormat.Tecom27Bit : (int)CardFormat.Wiegand26Bit),
                    SiteCode = (packet.ElementAt(8) | ((packet.ElementAt(9)) << 8)),
                    CardNumber = (packet.ElementAt(10) | ((packet.ElementAt(11)) << 8))
                });
            }
            else if (responseCode == (byte)ScpProtocol.CardProgResponseCode.OverWriteCard)
            {

            }
            else if (responseCode == (byte)ScpProtocol.CardProgResponseCode.ReadCard)
            {
                WriteConfigCardMsg writeConfigCardReq = new WriteConfigCardMsg();

                // Reverses the packing in WriteReaderConfigCard: bits 0, 2, 6 and 7 read as true
                // when clear, the others when set. Example: 0x42 gives beep on, watchdog on,
                // option card on, LED flash off and night light on.
                byte readerOptionByte1 = ScpProtocol.GetByte(packet, 11, 0);
                writeConfigCardReq.ValidCardBeep = (readerOptionByte1 & (1 << 0)) == 0;
                writeConfigCardReq.Watchdog = ((readerOptionByte1 & (1 << 1)) > 0);
                writeConfigCardReq.ReaderOptionCard = ((readerOptionByte1 & (1 << 2)) == 0);
                writeConfigCardReq.OnlineRedLedOptions = ((readerOptionByte1 & (1 << 3)) > 0) ? 1 : 0;
                writeConfigCardReq.OnlineBlueLedOptions = ((readerOptionByte1 & (1 << 4)) > 0) ? 1 : 0;
                writeConfigCardReq.OfflineLedOptions = ((readerOptionByte1 & (1 << 5)) > 0) ? 1 : 0;
                writeConfigCardReq.ValidCardLedFlash = ((readerOptionByte1 & (1 << 6)) == 0);
                writeConfigCardReq.NightLightLed = ((readerOptionByte1 & (1 << 7)) == 0);

                // Bits 0-1 give protocol, bits 2-4 go into RelaylOptions, bit 5 gives security and
                // bits 6-7 give egress; 0xE9 gives protocol 1, RelaylOptions 2, security 1 and
                // egress 3.
                byte readerOptionByte2 = ScpProtocol.GetByte(packet, 12, 0);
                writeConfigCardReq.ProtocolOptions = (readerOptionByte2 & 0b11);
                writeConfigCardReq.RelaylOptions = (readerOptionByte2 >> 2) & 0x7;
                writeConfigCardReq.SecurityMode = ((readerOptionByte2 & (1 << 5)) > 0) ? 1 : 0;
                writeConfigCardReq.EgressControl = (readerOptionByte2 >> 6) & 0b11;

                // The reader address comes from byte 20; bytes 13 to 19 are not decoded.
                writeConfigCardReq.ReaderAddress = ScpProtocol.GetByte(packet, 20, 0);
                result = JsonSerializer.Serialize(writeConfigCardReq);
            }
            return result;
        }
    }
}
