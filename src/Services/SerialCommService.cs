/*
 * Talks to a device over a serial port, writing byte commands and decoding replies on the port's
 * receive thread. Plain replies pass through a state machine keyed on 0x80 start bytes. In direct
 * radio mode, XBee API frames are unescaped and checked, and their payloads are unmapped into a
 * second such machine. Both end in ParseCommand, which fills ConnectedDevice and its SubDevices,
 * publishes events, and answers acknowledgements and firmware packet requests. Direct mode is left
 * by writing back the random escape sequence sent on entry; the follow-up step waits in
 * _pendingCommand. Mode flags and parser state are shared by callers and the receive handler.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;

using LanviTia.FtdiWrapper;
using Microsoft.Practices.Prism.Events;
using Microsoft.Practices.Prism.Logging;
using MultiSportFirmwareReprogrammer.Events;
using MultiSportFirmwareReprogrammer.ExtensionMethods;
using MultiSportFirmwareReprogrammer.Interfaces;
using MultiSportFirmwareReprogrammer.Models;

namespace MultiSportFirmwareReprogrammer.Services
{
    public class SerialCommService : ISerialCommService
    {
        #region Commands
        /// <summary>
        /// Fixed request frames. Any array that needs variable fields is cloned before patching, so
        /// these shared statics are not altered. The time-of-day frames are sent as they stand
        /// inside an XBee transmit request.
        /// </summary>
        private static readonly byte[] CommandClearSubDevices = new byte[] { 0x81, 0x1f, 0x18, 0x02 };
        /// <summary>
        /// BuildFwNotifyCommand overwrites bytes 4 and 5 with the packet count split into 7-bit
        /// halves, and byte 6 with a checksum.
        /// </summary>
        private static readonly byte[] CommandFirmwareNotify = new byte[] { 0x81, 0x1f, 0x08, 0x03, 0x00, 0x00, 0x00 };
        private static readonly byte[] CommandGetBaseMacAddress = new byte[] { 0x81, 0x1f, 0x18, 0x03 };
        private static readonly byte[] CommandEnableTimeOfDay = new byte[] { 0x80, 0x03, 0x1f, 0x1b, 0x03, 0x40, 0x00 };
        private static readonly byte[] CommandEnableTimeOfDayLeader = new byte[] { 0x80, 0x03, 0x1f, 0x1b, 0x07, 0x44, 0x00 };
        private static readonly byte[] CommandDisableTimeOfDay = new byte[] { 0x80, 0x03, 0x1f, 0x1b, 0x00, 0x3d, 0x00 };
        private static readonly byte[] CommandGetIdScbd = new byte[] { 0x81, 0x1f, 0x00, 0x00 };
        private static readonly byte[] CommandGetSubDevices = new byte[] { 0x81, 0x1f, 0x18, 0x01 };
        /// <summary>
        /// Bytes 4 to 9 are replaced with the six-byte escape sequence before sending, so each
        /// entry into direct radio mode carries its own sequence for leaving again.
        /// </summary>
        private static readonly byte[] CommandWirelessAdapterEnterDirectRadioMode = new byte[] { 0x81, 0x1f, 0x0f, 0x04, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        private static readonly byte[] CommandWirelessAdapterEnterFirmwareMode = new byte[] { 0x81, 0x1f, 0x0f, 0x01 };
        private static readonly byte[] CommandWirelessAdapterExitFirmwareMode = new byte[] { 0x81, 0x1f, 0x0f, 0x00 };
        /// <summary>
        /// BuildFwNotifyCommandWireless replaces byte 0 with the sub-device module address (top bit
        /// set), and bytes 5 to 8 with the packet count and two checksums.
        /// </summary>
        private static readonly byte[] CommandWirelessFirmwareNotify = new byte[] { 0x81, 0x06, 0x1f, 0x08, 0x03, 0x00, 0x00, 0x00, 0x00 };
        private static readonly byte[] CommandWirelessGetIdScbd = new byte[] { 0x81, 0x03, 0x1f, 0x00, 0x00, 0x23 };
        #endregion Commands

        private readonly IEventAggregator _eventAggregator;
        private readonly ILoggerFacade _logger;
        /// <summary>
        /// One port instance for the service's lifetime. DataReceived is hooked once in the
        /// constructor, and SetupSerialPort reopens this same instance under a new name.
        /// </summary>
        private readonly SerialPort _serialPort = new SerialPort();
        private string _comPort;
        /// <summary>
        /// The six bytes embedded in the last enter-direct-mode command. Writing them while in
        /// direct mode is how each exit path here asks the adapter to leave. Stays null until
        /// direct mode is first requested.
        /// </summary>
        private byte[] _directRadioEscapeSequence;
        /// <summary>
        /// True between the 0x04 acknowledgement of entering direct mode and the 0x05
        /// acknowledgement of leaving it. While set, incoming bytes are read as XBee API frames.
        /// </summary>
        private bool _directToRadio;
        /// <summary>
        /// Set when the enter-direct-mode command is written, so that a 0x0F reply starting with
        /// 0x04 is taken as its acknowledgement rather than as a bad ACK.
        /// </summary>
        private bool _directToRadioPending;
        /// <summary>
        /// XBee frame ID for the next transmit request. It stays in 1 to 255 because XBeeSendPacket
        /// skips 0 on wrap.
        /// </summary>
        private byte _frameID = 1;
        /// <summary>
        /// Set just before the escape sequence is written. Although _directToRadio is still true,
        /// replies then go to the plain parser, where the 0x05 acknowledgement is recognized.
        /// </summary>
        private bool _escapingDirect;
        /// <summary>
        /// State flags of the plain receive machine. The ...Wireless set mirrors it for payloads
        /// taken out of XBee frames. Each start byte resets its machine.
        /// </summary>
        private bool _gotAddress;
        private bool _gotAddressWireless;
        private bool _gotCommand;
        private bool _gotCommandWireless;
        private bool _gotFlag;
        private bool _gotFlagWireless;
        private bool _gotLengthWireless;
        /// <summary>
        /// Raw XBee frame being collected, from the two length bytes on. The 0x7e delimiter is not
        /// stored, and data bytes keep their 0x7d escapes until RemoveEscape.
        /// </summary>
        private List<byte> _incomingPacket = new List<byte>();
        private bool _inPacket;
        private bool _inPacketWireless;
        /// <summary>
        /// Position within the current XBee frame: positions 1 and 2 expect the length bytes, and
        /// the byte at _packetLength + 3 is the checksum.
        /// </summary>
        private int _incomingPacketIndex;
        /// <summary>
        /// Unescaped frame length from the header, raised by one for each 0x7d seen so that an
        /// escaped pair counts as a single byte.
        /// </summary>
        private int _packetLength;
        /// <summary>
        /// Firmware source set by either UploadFirmware overload and not cleared afterwards. While
        /// it is set, a 0x04 acknowledgement starts a sub-device firmware notify.
        /// </summary>
        private IS19Parser _parser;
        /// <summary>
        /// Step to perform once the adapter acknowledges leaving direct mode (0x05), or, for
        /// time-of-day only, entering it (0x04).
        /// </summary>
        private PendingCommand _pendingCommand;
        private byte _recvChecksum;
        private byte _recvChecksumWireless;
        private byte _recvCommand;
        private byte _recvCommandWireless;
        private byte _recvIndex;
        private byte _recvIndexWireless;
        private byte _recvLength;
        private byte _recvLengthWireless;
        private byte[] _recvPacket;
        private byte[] _recvPacketWireless;
        /// <summary>
        /// Tells two 0x01 acknowledgements apart: entering firmware mode for an upload, which sends
        /// the notify command, and entering it after a product ID reply, which asks for the base
        /// MAC.
        /// </summary>
        private bool _startingFirmwareUpload;
        /// <summary>
        /// Index into ConnectedDevice.SubDevices of the device being upgraded wirelessly. It is
        /// read when the notify is sent and when each packet request arrives.
        /// </summary>
        private int _subDeviceIndex;
        /// <summary>
        /// Set after a 0x7d while reading the XBee length bytes, so the following byte is XORed
        /// with 0x20.
        /// </summary>
        private bool _xorNextByte;
        /// <summary>
        /// Target address of a pending time-of-day command. The 0x04 acknowledgement handler uses
        /// it and then clears it.
        /// </summary>
        private PhysicalAddress _pendingCommandMacAddress;
        /// <summary>
        /// Eight bytes, matching the address width XBeeSendPacket writes into a transmit request.
        /// </summary>
        public readonly PhysicalAddress BroadcastAddress = new PhysicalAddress(new byte[8] { 0, 0, 0, 0, 0, 0, 255, 255 });

        // Initializes a new instance of the SerialCommService class.
        public SerialCommService(ILoggerFacade logger, IEventAggregator eventAggregator)
        {
            _logger = logger;
            _eventAggregator = eventAggregator;


            _serialPort.BaudRate = 115200;
            _serialPort.DataBits = 8;
            _serialPort.Parity = Parity.None;
            _serialPort.StopBits = StopBits.One;
            _serialPort.ParityReplace = 0x00;
            // SerialPort raises DataReceived on a thread other than the caller's, so ParseCommand,
            // its writes and the events it publishes all run there.
            _serialPort.DataReceived += SerialPortDataReceived;

        }

        // This is the Destructor, called by the Garbage Collector
        ~SerialCommService()
        {
            // The finalizer passes false and touches nothing, since the port may already have been
            // finalized.
            Dispose(false);
        }

        // Disposes the serial port if it is open.
        public void Dispose()
        {
            Dispose(true);

            // Dispose(false) does nothing, so suppressing the finalizer loses no cleanup.
            GC.SuppressFinalize(this);
        }

        // Disposes when necessary
        public void Dispose(bool disposing)
        {
            // Only an explicit Dispose on an open port does any work. Shutdown leaves direct and
            // firmware modes, and the 50 ms pause gives those writes time before Close.
            if (disposing &&
                _serialPort != null &&
                _serialPort.IsOpen)
            {
                try
                {
                    Shutdown();
                    Thread.Sleep(50);
                }
                // ReSharper disable once EmptyGeneralCatchClause
                // If the port is open this could still fail, we want to close it anyway.
                catch { }
                try
                {
                    _serialPort.Close();
                }
                // ReSharper disable once EmptyGeneralCatchClause
                // We are disposing if it closes, great if not, who cares.  We are disposing.
                catch { }
            }
        }

        // Returns the type of communication that we are using.
        public CommType CommType => CommType.Serial;

        // Returns the com port being used.
        public string ComPort => _comPort;

        /// <summary>
        /// Top-level device created by the last product ID reply. Shutdown, sub-device uploads and
        /// the 0x0F, 0x18 and 0x19 handlers dereference it, so a product ID reply must have arrived
        /// first.
        /// </summary>
        public ConnectedDevice ConnectedDevice { get; set; }

        /// <summary>
        /// Sends the enter-direct-mode command with a fresh escape sequence and only records the
        /// wanted change. The 0x04 acknowledgement handler later sends the frame to macAddress and
        /// writes the escape sequence to leave again.
        /// </summary>
        public void ChangeTimeOfDay(bool enabled, bool isLeader, PhysicalAddress macAddress)
        {
            _directRadioEscapeSequence = GetRandomSequence(6);
            var directRadioMode = (byte[])CommandWirelessAdapterEnterDirectRadioMode.Clone();

            Array.Copy(_directRadioEscapeSequence, 0, directRadioMode, 4, 6);
            
            if (enabled)
            {
                if (isLeader)
                {
                    _pendingCommand = PendingCommand.SendTimeOfDayEnableLeader;
                }
                else
                {
                    _pendingCommand = PendingCommand.SendTimeOfDayEnable;
                }
            }
            else
            {
                _pendingCommand = PendingCommand.SendTimeOfDayDisable;
            }
            

            _pendingCommandMacAddress = macAddress;
            _directToRadioPending = true;
            _serialPort.Write(directRadioMode, 0, directRadioMode.Length);
        }

        /// <summary>
        /// In direct mode it first escapes and lets the 0x0F/0x05 handler write the request;
        /// otherwise it writes it now. Each 0x19 reply then adds one sub-device to ConnectedDevice.
        /// </summary>
        public void GetSubDevices()
        {
            if (!_serialPort.IsOpen)
            {
                return;
            }

            if (_directToRadio)
            {
                _escapingDirect = true;
                _pendingCommand = PendingCommand.CommandGetSubDevices;
                _serialPort.Write(_directRadioEscapeSequence, 0, _directRadioEscapeSequence.Length);
            }
            else
            {
                // Cleared so that a later 0x01 acknowledgement is not taken as the start of an
                // upload.
                _startingFirmwareUpload = false;
                _serialPort.Write(CommandGetSubDevices, 0, CommandGetSubDevices.Length);
            }

        }

        /// <summary>
        /// The 0x00 reply builds a new ConnectedDevice and publishes ProductIdReceivedEvent. In
        /// direct mode the request waits for the escape acknowledgement, as in GetSubDevices.
        /// </summary>
        public void RequestProductId()
        {
            if (!_serialPort.IsOpen)
            {
                return;
            }

            if (_directToRadio)
            {
                _escapingDirect = true;
                _pendingCommand = PendingCommand.CommandGetIdScbd;
                _serialPort.Write(_directRadioEscapeSequence, 0, _directRadioEscapeSequence.Length);
            }
            else
            {
                _serialPort.Write(CommandGetIdScbd, 0, CommandGetIdScbd.Length);
            }
         }

        /// <summary>
        /// Escapes direct mode with no follow-up step, waits 250 ms in every case, then writes the
        /// exit-firmware-mode command only for a Wa2.
        /// </summary>
        public void Shutdown()
        {
            if (_directToRadio)
            {
                _escapingDirect = true;
                _pendingCommand = PendingCommand.None;
                _serialPort.Write(_directRadioEscapeSequence, 0, _directRadioEscapeSequence.Length);
            }
            
            Thread.Sleep(250); // wait for any messages to get through

            if (ConnectedDevice.DeviceType == DeviceType.Wa2)
            {
                _serialPort.Write(CommandWirelessAdapterExitFirmwareMode, 0, CommandWirelessAdapterExitFirmwareMode.Length);
            }
        }

        /// <summary>
        /// Unlike Shutdown, it leaves _pendingCommand as it is, so whatever is pending runs when
        /// the 0x05 acknowledgement arrives. Nothing is written if no escape sequence exists yet.
        /// </summary>
        public void ExitDirectRadioMode()
        {
            if (_directToRadio && _directRadioEscapeSequence != null)
            {
                _escapingDirect = true;
                _serialPort.Write(_directRadioEscapeSequence, 0, _directRadioEscapeSequence.Length);
            }
        }

        /// <summary>
        /// Enters direct mode with a new escape sequence and no follow-up step; _directToRadio
        /// becomes true only on the 0x04 acknowledgement. If _parser is already set, that
        /// acknowledgement also sends a sub-device firmware notify.
        /// </summary>
        public void EnterDirectRadioMode()
        {
            _directRadioEscapeSequence = GetRandomSequence(6);
            var directRadioMode = (byte[])CommandWirelessAdapterEnterDirectRadioMode.Clone();

            Array.Copy(_directRadioEscapeSequence, 0, directRadioMode, 4, 6);

            _directToRadioPending = true;
            _pendingCommand = PendingCommand.None;
            _serialPort.Write(directRadioMode, 0, directRadioMode.Length);

        }

        /// <summary>
        /// Base-device upload. Enter firmware mode with _startingFirmwareUpload set, so the 0x01
        /// acknowledgement sends the packet-count notify; the device then requests each packet with
        /// 0x09 until it reports 0x0B. In direct mode the escape acknowledgement resends the enter
        /// command.
        /// </summary>
        public void UploadFirmware(IS19Parser parser)
        {
            if (!_serialPort.IsOpen)
            {
                return;
            }

            // Stored before any write because the reply handlers read PacketCount and packets from
            // it.
            _parser = parser;

            if (_directToRadio) // we are already in direct radio mode, probably don't need to escape.
            {
                _escapingDirect = true;
                _pendingCommand = PendingCommand.CommandWirelessAdapterEnterFirmwareMode;
                _serialPort.Write(_directRadioEscapeSequence, 0, _directRadioEscapeSequence.Length);
            }
            else
            {
                _startingFirmwareUpload = true;
                _serialPort.Write(CommandWirelessAdapterEnterFirmwareMode, 0, CommandWirelessAdapterEnterFirmwareMode.Length);
            }
        }

        // Tell the individual device to read the firmware from the base wa2
        public void UploadFirmware(IS19Parser parser, ConnectedDevice subDevice)
        {
            if (!_serialPort.IsOpen)
            {
                return;
            }

            _parser = parser;

            // List.IndexOf uses the default equality of ConnectedDevice and gives -1 for a device
            // not in the list.
            _subDeviceIndex = ConnectedDevice.SubDevices.IndexOf(subDevice);

            if (_directToRadio) // we are already in direct radio mode, probably don't need to escape.
            {
                _escapingDirect = true;
                // The 0x05 acknowledgement re-enters direct mode with a fresh sequence from the
                // parser; the 0x04 acknowledgement of that re-entry sends the wireless notify.
                _pendingCommand = PendingCommand.CommandWirelessAdapterEnterDirectRadioMode;
                _serialPort.Write(_directRadioEscapeSequence, 0, _directRadioEscapeSequence.Length);
            }
            else
            {
                // Here the escape sequence comes from the parser's GetSafeRandomSequence. With
                // _parser set, the 0x04 acknowledgement sends the wireless notify to the chosen
                // sub-device.
                _directRadioEscapeSequence = _parser.GetSafeRandomSequence(6);
                var directRadioMode = (byte[])CommandWirelessAdapterEnterDirectRadioMode.Clone();

                Array.Copy(_directRadioEscapeSequence, 0, directRadioMode, 4, 6);

                _directToRadioPending = true;
                _pendingCommand = PendingCommand.None;
                _serialPort.Write(directRadioMode, 0, directRadioMode.Length);
            }                                    
        }

        // Build the firmware notify command
        private static byte[] BuildFwNotifyCommand(int packetCount)
        {
            // The count is sent as two 7-bit bytes, so only its low 14 bits survive; e.g. 300
            // gives high 2 and low 44.
            var packetCountHigh = (packetCount & 0x3f80) >> 7;
            var packetCountLow = packetCount & 0x7f;

            // Calculate the checksum
            var checksum = (byte)(0xab + (byte)packetCountHigh + (byte)packetCountLow);
            // 0xab is the sum of the four fixed bytes 0x81, 0x1f, 0x08 and 0x03, so the checksum
            // is the 7-bit sum of every byte before it. For 300: 0xab + 2 + 44 = 0xd9, masked to
            // 0x59.
            checksum &= 0x7f;

            var command = (byte[]) CommandFirmwareNotify.Clone();
            command[4] = (byte) packetCountHigh;
            command[5] = (byte) packetCountLow;
            command[6] = checksum;

            return command;
        }

        /// <summary>
        /// Maps each time-of-day pending command to its fixed frame; any other value throws. The
        /// only caller checks for the three time-of-day values first.
        /// </summary>
        private static byte[] BuildChangeTimeOfDay(PendingCommand command)
        {
            switch (command)
            {
                case PendingCommand.SendTimeOfDayEnable:
                    return CommandEnableTimeOfDay;
                case PendingCommand.SendTimeOfDayDisable:
                    return CommandDisableTimeOfDay;
                case PendingCommand.SendTimeOfDayEnableLeader:
                    return CommandEnableTimeOfDayLeader;
                default:
                    throw new ArgumentOutOfRangeException(nameof(command), command, null);
            }
        }

        private static byte[] BuildFwNotifyCommandWireless(int packetCount, ConnectedDevice connectedDevice)
        {
            var packetCountHigh = (packetCount & 0x3f80) >> 7;
            var packetCountLow = packetCount & 0x7f;

            // Calculate the checksum
            var checksum = (byte)(0x2a + (byte)packetCountHigh + (byte)packetCountLow);

            // 0x2a is the sum of 0x1f, 0x08 and 0x03. The first checksum adds the leading byte,
            // using 0x81 for versions up to 1.3.1 and the module address byte otherwise, and
            // leaves byte 1 out. E.g. address 5, count 300: 0x2a + 2 + 44 + 0x85 = 0xdd, masked to
            // 0x5d.
            if (connectedDevice.Version <= new Version(1, 3, 1))
            {
                checksum += 0x81;
            }
            else
            {
                checksum += (byte) (0x80 | (connectedDevice.ModuleAddress & 0x7f));
                
            }
            checksum &= 0x7f;

            var command = (byte[])CommandWirelessFirmwareNotify.Clone();
            command[0] = (byte) (0x80 | (connectedDevice.ModuleAddress & 0x7f));
            command[5] = (byte)packetCountHigh;
            command[6] = (byte)packetCountLow;
            command[7] = checksum;

            // The second checksum is the 7-bit sum of bytes 0 to 7, using the real leading byte;
            // byte 8 is still zero during the sum.
            checksum = command.Aggregate((byte)0, (current, b) => (byte)(current + b));

            command[8] = (byte) (checksum & 0x7f);

            return command;
        }

        // Remove the escape characters
        private static List<byte> RemoveEscape(IList<byte> packet)
        {
            // Each 0x7d is dropped and the byte after it is XORed with 0x20, e.g. 0x7d 0x5e
            // becomes 0x7e.
            var escapeless = new List<byte>();
            for (var i = 0; i < packet.Count; i++)
            {
                if (packet[i] == 0x7d)
                {
                    escapeless.Add((byte) (packet[i + 1] ^ 0x20));
                    i++;
                }
                else
                {
                    escapeless.Add(packet[i]);
                }
            }
            return escapeless;
        }

        // Builds the FW data packet
        private byte[] BuildFwDataPacket(int packetIndex)
        {
            // Spreads the parser's packet into 7-bit bytes, where every eighth output byte
            // collects the top bits of the seven before it, bit 0 for the first. The 152 bytes
            // form 19 groups with room for 133 source bytes; missing ones are padded with zero.
            var oldPacket = _parser.GetPacket(packetIndex);
            var oldIndex = 0;
            var dataBits = new byte[152];
            var newPacket = new byte[160];
            var newIndex = 0;
            // prepare the data packets first
            byte high = 0x00;
            byte bit = 0x01;
            // E.g. source bytes 0x85 and 0x10 start a group as 0x05 and 0x10 and set bit 0 of its
            // eighth byte, so no data byte reaches 0x80.
            while (newIndex < dataBits.Length)
            {
                if (newIndex % 8 == 7)
                {
                    dataBits[newIndex++] = high;
                    high = 0x00;
                    bit = 0x01;
                }
                else
                {
                    byte temp;
                    if (oldIndex >= oldPacket.Length)
                    {
                        temp = 0x00;
                    }
                    else
                    {
                        temp = oldPacket[oldIndex++];
                    }
                    dataBits[newIndex++] = (byte) (temp & 0x7f);
                    if (temp >= 0x80)
                    {
                        high |= bit;
                    }
                    bit <<= 1;
                }
            }

            // populate the new packet
            newPacket[0] = 0x81;
            // Fixed header bytes come first, then the packet index as two 7-bit bytes at 5 and 6,
            // the data at 7 to 158, and the checksum at 159.
            newPacket[1] = 0x1f;
            newPacket[2] = 0x0a;
            newPacket[3] = 0x7f;
            newPacket[4] = 0x1c;
            newPacket[5] = (byte) ((packetIndex & 0x3f80) >> 7);
            newPacket[6] = (byte) (packetIndex & 0x7f);
            Array.Copy(dataBits, 0, newPacket, 7, dataBits.Length);

            // Add the checksum
            var checksum = newPacket.Aggregate((byte) 0, (current, b) => (byte) (current + b));
            // The sum includes byte 159 while it is still zero, so this is the 7-bit sum of bytes
            // 0 to 158.
            newPacket[159] = (byte) (checksum & 0x7f);

            return newPacket;
        }
       
        /// <summary>
        /// Wireless form of the data packet. 80 packed bytes form 10 groups with room for 70 source
        /// bytes, padded with zeros like the wired form. The 89 bytes end with two checksums.
        /// </summary>
        private byte[] BuildFwDataPacketWireless(int packetIndex, ConnectedDevice connectedDevice)
        {
            var oldPacket = _parser.GetPacket(packetIndex);
            var oldIndex = 0;
            var dataBits = new byte[80];
            var newPacket = new byte[89];
            var newIndex = 0;
            // prepare the data packets first
            byte high = 0x00;
            byte bit = 0x01;
            while (newIndex < dataBits.Length)
            {
                if (newIndex % 8 == 7)
                {
                    dataBits[newIndex++] = high;
                    high = 0x00;
                    bit = 0x01;
                }
                else
                {
                    byte temp;
                    if (oldIndex >= oldPacket.Length)
                    {
                        temp = 0x00;
                    }
                    else
                    {
                        temp = oldPacket[oldIndex++];
                    }
                    dataBits[newIndex++] = (byte)(temp & 0x7f);
                    if (temp >= 0x80)
                    {
                        high |= bit;
                    }
                    bit <<= 1;
                }
            }

            // populate the new packet
            newPacket[0] = (byte) (0x80 | (connectedDevice.ModuleAddress & 0x7f));
            // Byte 0 addresses the module with its top bit set. The index is at 5 and 6, data at 7
            // to 86, and checksums at 87 and 88.
            newPacket[1] = 0x56;
            newPacket[2] = 0x1f;
            newPacket[3] = 0x0a;
            newPacket[4] = 0x53;
            newPacket[5] = (byte)((packetIndex & 0x3f80) >> 7);
            newPacket[6] = (byte)(packetIndex & 0x7f);
            Array.Copy(dataBits, 0, newPacket, 7, dataBits.Length);

            // Add the checksum, module 1.3.1 used a wrong address
            var checksum = newPacket.Aggregate((byte) 0, (current, b) => (byte) (current + b));
            // For versions up to 1.3.1 the first checksum counts 0x81 in place of the real leading
            // byte.
            if (connectedDevice.Version <= new Version(1,3,1))
            {
                checksum -= newPacket[0];
                checksum += 0x81;
            }
            // Byte 1 is taken back out, so the first checksum covers every byte but byte 1, as in
            // BuildFwNotifyCommandWireless. Bytes 87 and 88 are still zero when summed.
            newPacket[87] = (byte) ((checksum - newPacket[1]) & 0x7f);

            // include the new checksum
            checksum = newPacket.Aggregate((byte)0, (current, b) => (byte)(current + b));
            // The second checksum is the 7-bit sum of bytes 0 to 87, the first checksum included.
            newPacket[88] = (byte)(checksum & 0x7f);

            return newPacket;
        }

        // Gets the checksum of a received frame
        private byte GetChecksumReceive(IList<byte> data)
        {
            // Skips the two length bytes at 0 and 1 and the trailing checksum, then sums the frame
            // data and returns 0xff minus that sum. E.g. data 0x81 and 0x12 sums to 0x93, which
            // needs checksum 0x6c.
            byte checksum = 0x00;
            for (var i = 2; i < data.Count - 1; i++)
            {
                checksum += data[i];
            }
            return (byte) (0xff - checksum);
        }

        // Gets the checksum to send
        private byte GetChecksumSend(IEnumerable<byte> data)
        {
            // Same 0xff-minus-sum rule as on receive, over the unescaped frame data only; the
            // delimiter and length bytes are not included.
            var checksum = data.Aggregate<byte, byte>(0x00, (current, t) => (byte) (current + t));
            return (byte) (0xff - checksum);
        }

        // Gets a byte array of random bytes.
        public byte[] GetRandomSequence(int numberOfBytes)
        {
            // Random.Next excludes its upper bound, so each byte is in 0 to 254.
            var sequence = new byte[numberOfBytes];
            var r = new Random();
            for (var i = 0; i < numberOfBytes; i++)
            {
                sequence[i] = (byte) r.Next(0, 255);
            }
            return sequence;
        }

        /// <summary>
        /// Dispatches one verified frame, from either receive path, by its command byte. recvPacket
        /// holds the payload without header or checksum. Commands not listed fall through the
        /// switch untouched.
        /// </summary>
        private void ParseCommand(byte recvCommand, byte[] recvPacket)
        {
            switch (recvCommand)
            {
                case 0x00: //Shows version of SCBD/WIPD device
                    // Product ID reply: two type characters, then three version bytes. Shorter
                    // payloads are ignored.
                    if (recvPacket.Length >= 6)
                    {
                        var encoding = new UTF8Encoding();

                        var temp = recvPacket.ToArray();

                        var type = encoding.GetString(temp, 0, 2);
                        var connectedDevice = new ConnectedDevice();
                        switch (type)
                        {
                            case "MS":
                                connectedDevice.DeviceType = DeviceType.Scoreboard5640;
                                break;
                            case "DC":
                                connectedDevice.DeviceType = DeviceType.DeckClock5641;
                                break;
                            case "PC":
                                connectedDevice.DeviceType = DeviceType.PaceClock5641;
                                break;
                            case "SS":
                                connectedDevice.DeviceType = DeviceType.SwimScoreboard5640;
                                break;
                            case "WA":
                                connectedDevice.DeviceType = DeviceType.Wa2;
                                break;
                            case "TT":
                                connectedDevice.DeviceType = DeviceType.TableTop;
                                break;
                            case "TC":
                                connectedDevice.DeviceType = DeviceType.Gen7TimerTC;
                                break;
                            case "SC":
                                connectedDevice.DeviceType = DeviceType.Gen7TimerSBC;
                                break;
                            default:
                                connectedDevice.DeviceType = DeviceType.None;
                                break;
                        }

                        // Parse version
                        var version = string.Empty;

                        // Each version byte is appended in decimal, then dots are inserted after
                        // the first and second characters, so bytes 1, 3, 1 give "1.3.1". The dots
                        // assume single-digit parts: 1, 12, 0 gives "1.1.20". If parsing fails,
                        // Version keeps the value the new object had.
                        for (var i = 0; i < 3; i++)
                        {
                            version += temp[2 + i].ToString(CultureInfo.InvariantCulture);
                        }
                        version = version.Insert(1, ".");
                        version = version.Insert(3, ".");
                        Version device;
                        if (Version.TryParse(version, out device))
                        {
                            connectedDevice.Version = device;
                        }

                        // ConnectedDevice is replaced on every product ID reply, so sub-devices
                        // and the MAC gathered earlier stay with the old object.
                        ConnectedDevice = connectedDevice;
                        connectedDevice.CommService = this;
                        _eventAggregator.GetEvent<ProductIdReceivedEvent>().Publish(connectedDevice);

                        // in the TableTop case we auto-upgrade when we connect because we don't have to run the GetSubdevices command
                        if (connectedDevice.DeviceType == DeviceType.TableTop || connectedDevice.DeviceType == DeviceType.Wa2)
                        {
                            // With the flag cleared, the 0x01 acknowledgement of this command goes
                            // to the branch that requests the base MAC, not to an upload.
                            _startingFirmwareUpload = false;
                            _serialPort.Write(CommandWirelessAdapterEnterFirmwareMode, 0, CommandWirelessAdapterEnterFirmwareMode.Length);
                        }

                    }
                    break;
                case 0x09:
                    // Packet request: a 14-bit index in two 7-bit bytes, e.g. 2 and 44 give 300.
                    // The reply goes by XBee to the sub-device in direct mode, otherwise straight
                    // to the port.
                    var packetIndex = (recvPacket[0]<<7) + recvPacket[1];
                    if (_directToRadio)
                    {
                        var newPacket = BuildFwDataPacketWireless(packetIndex, ConnectedDevice.SubDevices[_subDeviceIndex]);
                        // Every byte after the first is either fixed below 0x80 or masked to 7
                        // bits, and this check enforces that before anything is sent.
                        for (var i = 1; i < newPacket.Length; i++)
                        {
                            if (newPacket[i] >= 0x80)
                            {
                                throw new InvalidDataException();
                            }
                        }
                        XBeeSendPacket(ConnectedDevice.SubDevices[_subDeviceIndex].MacAddress, newPacket, false, false);
                    }
                    else
                    {
                        var newPacket = BuildFwDataPacket(packetIndex);
                        for (var i = 1; i < newPacket.Length; i++)
                        {
                            if (newPacket[i] >= 0x80)
                            {
                                throw new InvalidDataException();
                            }
                        }
                        _serialPort.Write(newPacket, 0, newPacket.Length);
                    }
                    // Progress is reported as a one-based packet number against the parser's
                    // PacketCount, e.g. index 300 reports 301.
                    _eventAggregator.GetEvent<UploadProgressEvent>().Publish(new UploadProgress(packetIndex + 1, _parser.PacketCount));
                    break;
                case 0x0B:
                    _eventAggregator.GetEvent<UploadCompleteEvent>().Publish(new Tuple<byte, bool, byte>(0x00, true, 0x00));
                    break;
                case 0x0F:
                    // Acknowledgement, decided by payload byte 0 together with the mode flags.
                    // 0x05 is taken as leaving direct mode, 0x04 as entering it, and 0x01 as
                    // entering firmware mode; anything else throws.
                    if (_directToRadio && recvPacket[0] == 0x05)
                    {
                        // All direct-mode flags are cleared before the pending step, because that
                        // step may write a new enter command that sets _directToRadioPending
                        // again.
                        _directToRadio = false;
                        _directToRadioPending = false;
                        _escapingDirect = false;
                        switch (_pendingCommand)
                        {
                            case PendingCommand.None:
                                break;
                            case PendingCommand.CommandGetIdScbd:
                                _serialPort.Write(CommandGetIdScbd, 0, CommandGetIdScbd.Length);
                                break;
                            case PendingCommand.CommandGetSubDevices:
                                _startingFirmwareUpload = false;
                                _serialPort.Write(CommandGetSubDevices, 0, CommandGetSubDevices.Length);
                                break;
                            case PendingCommand.CommandWirelessAdapterEnterFirmwareMode:
                                _startingFirmwareUpload = true;
                                _serialPort.Write(CommandWirelessAdapterEnterFirmwareMode, 0, CommandWirelessAdapterEnterFirmwareMode.Length);
                                break;
                            case PendingCommand.CommandWirelessAdapterEnterDirectRadioMode:
                                // Re-entry for a sub-device upload, using the parser's sequence.
                                // Its 0x04 acknowledgement then sends the wireless notify.
                                _directRadioEscapeSequence = _parser.GetSafeRandomSequence(6);
                                var directRadioMode = (byte[])CommandWirelessAdapterEnterDirectRadioMode.Clone();

                                Array.Copy(_directRadioEscapeSequence, 0, directRadioMode, 4, 6);

                                _directToRadioPending = true;
                                _pendingCommand = PendingCommand.None;
                                _serialPort.Write(directRadioMode, 0, directRadioMode.Length);
                                break;
                            // Time of Day
                            // there are hacks below to make this work.
                                case PendingCommand.SendTimeOfDayEnable:
                                // The 0x04 handler clears these values before it escapes, so
                                // reaching them here throws.
                                case PendingCommand.SendTimeOfDayDisable:
                                case PendingCommand.SendTimeOfDayEnableLeader:
                                throw new ArgumentOutOfRangeException();
                            default:
                                throw new ArgumentOutOfRangeException();
                        }
                    }
                    else if (_directToRadioPending && recvPacket[0] == 0x04)
                    {
                        // Direct mode is now active. Time-of-day changes and sub-device uploads
                        // continue from here; otherwise the service simply stays in direct mode.
                        _directToRadioPending = false;
                        _directToRadio = true;

                        // Time Of Day
                        // Not sure why 2 threads...but if we don't sleep here it doesn't work
                        if (_pendingCommand == PendingCommand.SendTimeOfDayEnable 
                            || _pendingCommand == PendingCommand.SendTimeOfDayDisable
                            || _pendingCommand == PendingCommand.SendTimeOfDayEnableLeader)
                        {
                            Thread.Sleep(250);
                            var packet = BuildChangeTimeOfDay(_pendingCommand);
                            _pendingCommand = PendingCommand.None;
                            XBeeSendPacket(_pendingCommandMacAddress, packet, false, false);
                            // After the 1.5 s wait it writes the escape sequence, so a time-of-day
                            // change always ends by leaving direct mode; the resulting 0x05 finds
                            // no pending step.
                            Thread.Sleep(1500);
                            _escapingDirect = true;
                            _serialPort.Write(_directRadioEscapeSequence, 0, _directRadioEscapeSequence.Length);
                            _pendingCommandMacAddress = null;
                            // This break leaves the outer switch, skipping the sub-device upload
                            // branch below.
                            break;
                        }
                        if (_parser != null) // we are direct upgrading a sub-device
                        {
                            Thread.Sleep(500); // to make sure that the sub device has calmed down
                            // PacketSize is set before the notify reads PacketCount and before any
                            // wireless packet is requested.
                            _parser.PacketSize = 64;

                            var command = BuildFwNotifyCommandWireless(_parser.PacketCount, ConnectedDevice.SubDevices[_subDeviceIndex]);
                            XBeeSendPacket(ConnectedDevice.SubDevices[_subDeviceIndex].MacAddress, command, false, false);
                        }
                    }
                    else if (_startingFirmwareUpload && recvPacket[0] == 0x01)
                    {
                        // Upload start: the notify carries the total packet count, and the device
                        // then requests packets with 0x09.
                        _startingFirmwareUpload = false;
                        var command = BuildFwNotifyCommand(_parser.PacketCount);
                        _serialPort.Write(command, 0, command.Length);
                    }
                    else if (recvPacket[0] == 0x01)
                    {
                        // A 0x01 outside an upload, as after the automatic enter-firmware command
                        // of a product ID reply. For a Wa2 or TableTop, the base MAC is requested
                        // (answered by 0x18) and CommandClearSubDevices is written.
                        if (ConnectedDevice.DeviceType == DeviceType.Wa2 || ConnectedDevice.DeviceType == DeviceType.TableTop)
                        {
                            _serialPort.Write(CommandGetBaseMacAddress, 0, CommandGetBaseMacAddress.Length);
                            _serialPort.Write(CommandClearSubDevices, 0, CommandClearSubDevices.Length);
                        }
                        
                    }
                    else
                    {
                        throw new InvalidDataException("Bad ACK received!");
                    }
                    break;
                case 0x18:
                {
                    var tempPacket = recvPacket.ToArray();

                    // The MAC arrives as eight 7-bit bytes plus two nibbles of top bits, with byte
                    // 8 holding bits 0 to 3 and byte 9 bits 4 to 7. E.g. 0x05 and 0x08 restore the
                    // top bit of MAC bytes 0, 2 and 7.
                    var macParityBits = (byte) (tempPacket[8] | (tempPacket[9] << 4));
                    for (var i = 0; i < 8; i++)
                    {
                        if ((macParityBits & (1 << i)) == 1 << i)
                        {
                            tempPacket[i] |= 0x80;
                        }
                    }

                    var physicalAddressBytes = new byte[8];

                    Array.Copy(tempPacket, 0, physicalAddressBytes, 0, 8);

                    var address = new PhysicalAddress(physicalAddressBytes);
                    ConnectedDevice.MacAddress = address;
                }
                    break;
                case 0x19:
                {
                    // Sub-device report: type characters at 1 and 2, version bytes at 3 to 5,
                    // module address at 6, and MAC at 7 to 14 with top-bit nibbles at 15 and 16,
                    // decoded as in the 0x18 case.
                    var connectedDevice = new ConnectedDevice();
                    
                    var recvPacketCopy = recvPacket.ToArray();
                    
                    var deviceTypeChars = new UTF8Encoding().GetString(recvPacketCopy, 1, 2);
                    
                    switch (deviceTypeChars)
                    {
                        case "MS":
                            connectedDevice.DeviceType = DeviceType.Scoreboard5640;
                            break;
                        case "DC":
                            connectedDevice.DeviceType = DeviceType.DeckClock5641;
                            break;
                        case "PC":
                            connectedDevice.DeviceType = DeviceType.PaceClock5641;
                            break;
                        case "SS":
                            connectedDevice.DeviceType = DeviceType.SwimScoreboard5640;
                            break;
                        case "WA":
                            connectedDevice.DeviceType = DeviceType.Wa2;
                            break;
                        case "TT":
                            connectedDevice.DeviceType = DeviceType.TableTop;
                            break;
                        case "TC":
                            connectedDevice.DeviceType = DeviceType.Gen7TimerTC;
                            break;
                        case "SC":
                            connectedDevice.DeviceType = DeviceType.Gen7TimerSBC;
                            break;
                        default:
                            connectedDevice.DeviceType = DeviceType.None;
                            break;
                    }

                    // Parse Version
                    var version = string.Empty;

                    for (var i = 0; i < 3; i++)
                    {
                        version += recvPacketCopy[3 + i].ToString(CultureInfo.InvariantCulture);
                    }
                    version = version.Insert(1, ".");
                    version = version.Insert(3, ".");
                    Version device;
                    if (Version.TryParse(version, out device))
                    {
                        connectedDevice.Version = device;
                    }

                    // The module address later sets the leading byte and checksums of wireless
                    // notify and data packets.
                    connectedDevice.ModuleAddress = recvPacketCopy[6];

                    // Parse MAC Address high-bits
                    var parityBits = (byte) (recvPacketCopy[15] | (recvPacketCopy[16] << 4));
                    for (var i = 0; i < 8; i++)
                    {
                        if ((parityBits & (1 << i)) == 1 << i)
                        {
                            recvPacketCopy[7 + i] |= 0x80;
                        }
                    }

                    var physicalAddress = new byte[8];
                    Array.Copy(recvPacketCopy, 7, physicalAddress, 0, 8);

                    var address = new PhysicalAddress(physicalAddress);
                    connectedDevice.MacAddress = address;
                    connectedDevice.CommService = this;
                    connectedDevice.ParentDevice = ConnectedDevice;

                    // A device already in the list by ConnectedDeviceComparer is not added again.
                    // ParentDevice links each sub-device back to the top-level device.
                    if (!ConnectedDevice.SubDevices.Contains(connectedDevice, new ConnectedDeviceComparer()))
                    {
                        ConnectedDevice.SubDevices.Add(connectedDevice);
                        ConnectedDevice.IsExpanded = true;
                    }
                }
                        break;
            }
        }
        
        // Parses incoming bytes
        private void ParseIncoming(IList<byte> restoredList)
        {
            // restoredList starts with the two length bytes, so index 2 is the API frame type. For
            // receive frames the trailing checksum is dropped before parsing; 0x88, 0x8A and any
            // other type are ignored.
            switch (restoredList[2])
            {
                case 0x80:    //Receive packet 64-bit address...(since we are escaped here and we will never get a start byte...)
                    ParseReceivePacket(restoredList.Take(restoredList.Count - 1).ToList(), true);
                    break;
                case 0x81:    //Receive packet 16-bit address...(since we are escaped here and we will never get a start byte...)
                    ParseReceivePacket(restoredList.Take(restoredList.Count - 1).ToList(), false);
                    break;
                case 0x89:    //Transmit status
                    ParseTransmitStatus(restoredList);
                    break;
                case 0x88:
                case 0x8A:
                    break;
            }
        }

        // Parses 16 and 64 bit packets
        private void ParseReceivePacket(IList<byte> packet, bool longAddress)
        {
            // The payload starts after the two length bytes, the type byte, the source address (8
            // bytes for 64-bit frames, 2 for 16-bit) and two more header bytes, so at index 13 or
            // 7.
            byte startOfData = 3;
            ulong sourceAddress64 = 0;
            var numberOfAddressBytes = longAddress ? 8 : 2;
            for (byte i = 3; i < numberOfAddressBytes + 3; i++)
            {
                sourceAddress64 |= packet[i];
                sourceAddress64 = sourceAddress64 << 8;
            }
            startOfData += (byte)numberOfAddressBytes;
            ++startOfData;
            ++startOfData;
            var data = new byte[packet.Count - startOfData];
            for (var i = startOfData; i < packet.Count; i++)
            {
                data[i - startOfData] = packet[i];
            }
            ParseWirelessData(data);
        }

        // Parses Transmit Status
        private void ParseTransmitStatus(IList<byte> packet)
        {
            // Byte 3 echoes the frame ID assigned by XBeeSendPacket, and byte 4 holds the delivery
            // status.
            var frameId = packet[3];
            var deliveryStatus = packet[4];
            string status;
            switch (deliveryStatus)
            {
                case 0x00:
                    status = "ok";
                    break;
                case 0x01:
                    status = "No ACK received";
                    break;
                case 0x02:
                    status = "CCA Failure";
                    break;
                case 0x03:
                    status = "Purged";
                    break;
                default:
                    status = "Invalid";
                    break;
            }
            string.Format("[{0}] returned status of {1}\n", frameId, status);
        }
        
        // Parses Wireless Interface commands
        private void ParseWirelessData(IEnumerable<byte> data)
        {
            // Same framing as the plain receiver, run over unmapped payload bytes. Because state
            // is kept in fields, one packet can span several XBee frames.
            foreach (var x in data)
            {
                var character = Encryptor.UnmapByte(x);

                if (character == 0x80)                 //start of packet
                {
                    _gotAddressWireless = true;
                    _gotCommandWireless = false;
                    _gotFlagWireless = false;
                    _inPacketWireless = false;
                    _gotLengthWireless = false;
                    _recvIndexWireless = 0x00;
                    _recvChecksumWireless = character;
                }
                else if (_inPacketWireless)
                {
                    // The array is full, so the byte that arrives next only triggers the check and
                    // is not stored. The array's last element is the checksum, and its first is
                    // dropped before dispatch.
                    if (_recvIndexWireless == _recvLengthWireless)
                    {
                        // The seed 0x9f is 0x80 + 0x1f, so the expected value is the 7-bit sum of
                        // start byte, flag, command and every stored byte except the checksum. The
                        // length byte is not included.
                        var checksum = (byte)(_recvPacketWireless.Aggregate((byte)(0x9f + _recvCommandWireless), (current, b) => (byte)(current + b)) - _recvPacketWireless[_recvPacketWireless.Length - 1]);
                        if ((checksum & 0x7f) == _recvPacketWireless[_recvPacketWireless.Length - 1]) // verify checksum
                        {
                            ParseCommand(_recvCommandWireless, _recvPacketWireless.Take(_recvPacketWireless.Length - 1).Skip(1).ToArray());
                        }
                        //else, we don't care, the checksum is wrong.
                    }
                    else
                    {
                        _recvPacketWireless[_recvIndexWireless++] = character;
                        _recvChecksumWireless += character;
                    }
                }
                else if (_gotFlagWireless)
                {
                    _recvCommandWireless = character;
                    _inPacketWireless = true;
                    _recvChecksumWireless += character;
                }
                else if (_gotLengthWireless)
                {
                    if (character == 0x1f)//flag...
                    {
                        _recvChecksumWireless += character;
                        _gotFlagWireless = true;
                    }
                    //else ignore...
                }
                else if (_gotAddressWireless)
                {
                    // The length byte counts three more than are stored; e.g. 7 gives a four-byte
                    // array holding one dropped byte, two payload bytes and the checksum.
                    _recvLengthWireless = (byte)(character - 3);
                    _recvPacketWireless = new byte[_recvLengthWireless];
                    _recvChecksumWireless += character;
                    _gotLengthWireless = true;
                }
            }
        }

        // Serial port data received
        private void SerialPortDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // Reads everything buffered now, which may be part of a frame or several frames; all
            // parser state lives in fields, so frames can span calls.
            var port = sender as SerialPort;
            if (port != null)
            {
                var bytesToRead = port.BytesToRead;
                var buf = new byte[bytesToRead];
                port.Read(buf, 0, bytesToRead);

                Console.WriteLine(D2XXcommService.ToHexString(buf));
                
                foreach (var x in buf)
                {

                    // XBee parsing applies only in direct mode while not escaping. During an
                    // escape, the adapter's reply is read with the plain framing below.
                    if (_directToRadio && !_escapingDirect)
                    {
                        // 0x7e restarts collection at any point and is not stored.
                        if (x == 0x7e)
                        {
                            _incomingPacket = new List<byte>();
                            _incomingPacketIndex = 1;
                            _packetLength = 0;
                        }
                        else if (_incomingPacketIndex == 1)
                        {
                            if (x == 0x7d && !_xorNextByte)
                            {
                                _xorNextByte = true;
                            }
                            else if (_xorNextByte)
                            {
                                _xorNextByte = false;
                                _incomingPacket.Add((byte)(x ^ 0x20));
                                _packetLength = (x ^ 0x20) << 8;
                                _incomingPacketIndex++;
                            }
                            else
                            {
                                _incomingPacket.Add(x);
                                _packetLength = x << 8;
                                _incomingPacketIndex++;
                            }
                        }
                        else if (_incomingPacketIndex == 2)
                        {
                            if (x == 0x7d && !_xorNextByte)
                            {
                                _xorNextByte = true;
                            }
                            else if (_xorNextByte)
                            {
                                _xorNextByte = false;
                                _incomingPacket.Add((byte)(x ^ 0x20));
                                _packetLength += x ^ 0x20;
                                _incomingPacketIndex++;
                            }
                            else
                            {
                                _incomingPacket.Add(x);
                                _packetLength += x;
                                _incomingPacketIndex++;
                            }
                        }
                        else if (_incomingPacketIndex == _packetLength + 3)
                        {
                            if (x == 0x7d)
                            {
                                _packetLength++;
                                _incomingPacket.Add(x);
                                _incomingPacketIndex++;
                            }
                            else
                            {
                                _incomingPacket.Add(x);
                                // Escapes are removed only now, over the whole frame. A frame with
                                // a wrong checksum is dropped without notice.
                                var restoredList = RemoveEscape(_incomingPacket);
                                var checksum = restoredList[restoredList.Count - 1];
                                var calcChecksum = GetChecksumReceive(restoredList);
                                if (checksum == calcChecksum)
                                {
                                    ParseIncoming(restoredList);
                                }
                            }
                        }
                        else
                        {
                            // Each 0x7d inside the data adds one to _packetLength, so the checksum
                            // position moves past the extra byte.
                            if (x == 0x7d)
                            {
                                _packetLength++;
                            }
                            _incomingPacket.Add(x);
                            _incomingPacketIndex++;
                        }
                    }
                    else if (x == 0x80) //start of packet
                    {
                        _gotAddress = true;
                        _gotCommand = false;
                        _gotFlag = false;
                        _inPacket = false;
                        _recvIndex = 0x00;
                        // The running checksum starts with the 0x80 itself.
                        _recvChecksum = x;
                    }
                    else if (_inPacket)
                    {
                        // _recvLength counts payload plus checksum. E.g. length 3 stores two
                        // payload bytes, then compares the third with the 7-bit sum of 0x80, flag,
                        // command, length and payload.
                        if (_recvIndex == _recvLength - 1)
                        {
                            if (x == (_recvChecksum & 0x7f)) // verify checksum
                            {
                                ParseCommand(_recvCommand, _recvPacket);
                            }
                            //else, we don't care, the checksum is wrong.
                        }
                        else
                        {
                            _recvPacket[_recvIndex++] = x;
                            _recvChecksum += x;
                        }
                    }
                    else if (_gotCommand)
                    {
                        // A length of 0x00 or 0xff aborts the frame. The break leaves the foreach,
                        // so the rest of this read is discarded.
                        if (x == 0x00 || x == 0xff)
                        {
                            _gotAddress = false;
                            _gotCommand = false;
                            _gotFlag = false;
                            _inPacket = false;
                            _recvIndex = 0x00;
                            break;
                        }
                        _recvLength = x;
                        _inPacket = true;
                        _recvPacket = new byte[_recvLength - 1];
                        _recvChecksum += x;
                    }
                    else if (_gotFlag)
                    {
                        _recvCommand = x;
                        _gotCommand = true;
                        _recvChecksum += x;
                    }
                    else if (_gotAddress)
                    {
                        // Any byte other than 0x1f right after the start byte drops back to
                        // waiting for 0x80.
                        if (x == 0x1f)//flag...
                        {
                            _gotFlag = true;
                            _recvChecksum += x;
                        }
                        else
                        {
                            _gotAddress = false;
                            _gotCommand = false;
                            _gotFlag = false;
                            _inPacket = false;
                        }
                    }
                    //else ignore... //if we get here we have not got a start of packet yet.
                }

            }
        }

        // Assigns the comport for the commService,
        // tests to ensure the port opens.
        public void SetupSerialPort(string comPort)
        {
            // Any open port is closed first, since SerialPort does not allow PortName to change
            // while open.
            if (_serialPort != null)
            {
                if (_serialPort.IsOpen)
                {
                    _serialPort.Close();
                }

                // Errors are only logged; a rejected port name leaves the port closed. _comPort
                // changes only when the port actually opens.
                try
                {
                    _serialPort.PortName = comPort;
                }
                catch (ArgumentNullException)
                {
                    _logger.Log("ArgumentNullException: SetupSerialPort", Microsoft.Practices.Prism.Logging.Category.Exception, Priority.None);
                    return;
                }
                catch (ArgumentException)
                {
                    _logger.Log("ArgumentException: SetupSerialPort", Microsoft.Practices.Prism.Logging.Category.Exception, Priority.None);
                    return;
                }
                catch (InvalidOperationException)
                {
                    _logger.Log("InvalidOperationException: SetupSerialPort", Microsoft.Practices.Prism.Logging.Category.Exception, Priority.None);
                    return;
                }
                try
                {
                    _serialPort.Open();
                }
                catch (UnauthorizedAccessException)
                {
                    _logger.Log("UnauthorizedAccessException: SetupSerialPort", Microsoft.Practices.Prism.Logging.Category.Exception, Priority.None);
                }
                catch (ArgumentOutOfRangeException)
                {
                    _logger.Log("ArgumentOutOfRangeException: SetupSerialPort", Microsoft.Practices.Prism.Logging.Category.Exception, Priority.None);
                }
                catch (ArgumentException)
                {
                    _logger.Log("ArgumentException: SetupSerialPort", Microsoft.Practices.Prism.Logging.Category.Exception, Priority.None);
                }
                catch (IOException)
                {
                    _logger.Log("IOException: SetupSerialPort", Microsoft.Practices.Prism.Logging.Category.Exception, Priority.None);
                }
                catch (InvalidOperationException)
                {
                    _logger.Log("InvalidOperationException: SetupSerialPort", Microsoft.Practices.Prism.Logging.Category.Exception, Priority.None);
                }

                if (_serialPort.IsOpen)
                {
                    _comPort = comPort;
                    _logger.Log("SerialPort Open", Microsoft.Practices.Prism.Logging.Category.Info, Priority.None);
                }
            }
        }

        // Wraps the data in an API frame
        private IEnumerable<byte> WrapDataInApiFrame(IList<byte> data)
        {
            // Frames data for sending as 0x7e, two length bytes, data and checksum. 0x7e, 0x7d,
            // 0x11 and 0x13 are sent as 0x7d followed by the byte XORed with 0x20. Length and
            // checksum are of the unescaped data; e.g. a length of 0x13 goes out as 0x7d 0x33.
            var apiFrame = new List<byte>();
            var length1 = (byte) ((data.Count & 0xFF00) >> 8);
            var length2 = (byte) (data.Count & 0x00FF);
            var checksum = GetChecksumSend(data);
            apiFrame.Add(0x7e);//start delimiter

            if (length1 == 0x7e || length1 == 0x7d || length1 == 0x11 || length1 == 0x13)
            {
                apiFrame.Add(0x7d);
                apiFrame.Add((byte) (length1 ^ 0x20));
            }
            else
            {
                apiFrame.Add(length1);
            }
            if (length2 == 0x7e || length2 == 0x7d || length2 == 0x11 || length2 == 0x13)
            {
                apiFrame.Add(0x7d);
                apiFrame.Add((byte) (length2 ^ 0x20));
            }
            else
            {
                apiFrame.Add(length2);
            }
            foreach (var b in data)
            {
                if (b == 0x7e || b == 0x7d || b == 0x11 || b == 0x13)
                {
                    apiFrame.Add(0x7d);
                    apiFrame.Add((byte) (b ^ 0x20));
                }
                else
                {
                    apiFrame.Add(b);
                }
            }
            if (checksum == 0x7e || checksum == 0x7d || checksum == 0x11 || checksum == 0x13)
            {
                apiFrame.Add(0x7d);
                apiFrame.Add((byte) (checksum ^ 0x20));
            }
            else
            {
                apiFrame.Add(checksum);
            }
            return apiFrame;
        }
        
        // Sends the packet wirelessly
        private void XBeeSendPacket(PhysicalAddress address, byte[] data, bool broadcastPan, bool disableAck)
        {
            // Builds a 64-bit-address transmit request: type, frame ID, the address bytes, one
            // options byte, then the payload passed byte by byte through Encryptor.MapByte. The
            // receive side applies Encryptor.UnmapByte.
            var sendPacket = new List<byte>();

            // Frame IDs run 1 to 255; after 255 the counter wraps to 0 and is bumped to 1.
            var frameId = _frameID++;

            if (_frameID == 0x00) _frameID = 0x01;

            sendPacket.Add(0x00); // transmit request, 64-bit address
            sendPacket.Add(frameId);

            sendPacket.AddRange(address.GetAddressBytes());

            byte options = 0x00;

            // disableAck takes precedence, so with both flags set only bit 0 is set. Every call in
            // this class passes false for both.
            if (disableAck)
            {
                options |= 1;
            }
            else if (broadcastPan)
            {
                options |= 4;
            }

            sendPacket.Add(options);

            sendPacket.AddRange(data.Select(Encryptor.MapByte));
            
            XBeeSendString(sendPacket);
        }

        // Generic API Send
        private void XBeeSendString(IList<byte> data)
        {
            // Nothing is sent when the port is closed, and no error is raised.
            var apiPacket = WrapDataInApiFrame(data).ToArray();
            if (_serialPort.IsOpen)
            {
                _serialPort.Write(apiPacket, 0, apiPacket.Length);
            }
        }


    }

    
}
