/*
 * Plays an FTDI adapter and a Gen7 timer on a pseudo-terminal against the D2XX comm service. It
 * builds and parses the D2XX frames and acknowledges each command the program sends, in order.
 * Each test sets the FTDI_DIRECT_DEVICES setting to point at the terminal, and events published by
 * the service fill the lists that the assertions read. The tests check adapter discovery,
 * identification, a three-packet upload, the timing controller's preparation steps, rejection of
 * bad frames, and resending.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Practices.Prism.Events;
using Microsoft.Practices.Prism.Logging;
using MultiSportFirmwareReprogrammer.Events;
using MultiSportFirmwareReprogrammer.Models;
using MultiSportFirmwareReprogrammer.Services;
using Xunit;

namespace MultiSportFirmwareReprogrammer.Tests
{
    /// <summary>
    /// The FTDI jobs: finding the adapters, and a Gen7 timer reached through D2XX, played by the
    /// test on a pseudo-terminal.
    /// </summary>
    public sealed class FtdiTests : IDisposable
    {
        private readonly PtyDevice _device = new PtyDevice();
        private readonly List<ConnectedDevice> _identified = new List<ConnectedDevice>();
        private readonly List<UploadProgress> _progress = new List<UploadProgress>();
        private readonly List<Tuple<byte, bool, byte>> _completed = new List<Tuple<byte, bool, byte>>();
        private readonly EventAggregator _events = new EventAggregator();
        private D2XXcommService _service;
        /// <summary>
        /// The number of commands already acknowledged, so each NextCommand takes the following
        /// one.
        /// </summary>
        private int _commandsRead;

        public FtdiTests()
        {
            // Publish runs these on the service's read thread, so the tests wait with WaitUntil
            // before reading the lists.
            _events.GetEvent<ProductIdReceivedEvent>().Subscribe(_identified.Add);
            _events.GetEvent<UploadProgressEvent>().Subscribe(_progress.Add);
            _events.GetEvent<UploadCompleteEvent>().Subscribe(_completed.Add);
        }

        public void Dispose()
        {
            // The settings are cleared so the next test starts with no adapters listed.
            _service?.Shutdown();
            _device.Dispose();
            Environment.SetEnvironmentVariable("FTDI_COM_DEVICES", null);
            Environment.SetEnvironmentVariable("FTDI_DIRECT_DEVICES", null);
        }

        /// <summary>
        /// A D2XX frame: 0xFF LEN CHECKSUM FRAMEID DEVMSB DEVLSB DATA..., the data XORed with a
        /// byte made of the checksum and the length.
        /// </summary>
        private static byte[] Frame(byte frameId, ushort deviceId, params byte[] data)
        {
            var length = (byte)data.Length;
            var checksum = (byte)(length + frameId + (deviceId >> 8) + (deviceId & 0xff) + data.Sum(b => b));
            // Worked example: Frame(0x05, 0x0101, 0xC1, 1, 2, 3, 4) has length 5 and checksum 215
            // (0xD7). That is over 127, so the XOR byte is 215 × 5 = 1075, truncated to 51 (0x33).
            var xor = (byte)(checksum > 127 ? checksum * length : checksum ^ length);
            return new byte[] { 0xff, length, checksum, frameId, (byte)(deviceId >> 8), (byte)deviceId }
                .Concat(data.Select(b => (byte)(b ^ xor))).ToArray();
        }

        /// <summary>
        /// Reads back, frame by frame, what the program sent.
        /// </summary>
        private static List<(byte FrameId, ushort Device, byte[] Data)> Sent(byte[] raw)
        {
            var frames = new List<(byte, ushort, byte[])>();
            // The loop stops at an incomplete trailing frame, so bytes still arriving are left for
            // a later call.
            for (var i = 0; i + 6 <= raw.Length && i + 6 + raw[i + 1] <= raw.Length; i += 6 + raw[i + 1])
            {
                Assert.Equal(0xff, raw[i]);
                var xor = (byte)(raw[i + 2] > 127 ? raw[i + 2] * raw[i + 1] : raw[i + 2] ^ raw[i + 1]);
                var data = raw.Skip(i + 6).Take(raw[i + 1]).Select(b => (byte)(b ^ xor)).ToArray();
                // The checksum is the sum of the length, frame ID and device bytes plus the
                // decoded data; the header sum includes the checksum byte itself, which is then
                // subtracted.
                Assert.Equal(raw[i + 2], (byte)(raw.Skip(i + 1).Take(5).Sum(b => b) - raw[i + 2] + data.Sum(b => b)));
                frames.Add((raw[i + 3], (ushort)(raw[i + 4] << 8 | raw[i + 5]), data));
            }
            return frames;
        }

        /// <summary>
        /// Frames without data are acknowledgements, so they are dropped.
        /// </summary>
        private List<(byte FrameId, ushort Device, byte[] Data)> Commands() => Sent(_device.Received).Where(f => f.Data.Length > 0).ToList();

        /// <summary>
        /// Waits for the next command that the program sends, checks it, and acknowledges it.
        /// </summary>
        private byte[] NextCommand(ushort deviceId, params byte[] data)
        {
            _device.WaitFor(_ => Commands().Count > _commandsRead);
            var command = Commands()[_commandsRead++];
            Assert.Equal(deviceId, command.Device);
            // Only the leading bytes are compared, so a command may carry more data, such as a
            // firmware packet.
            Assert.Equal(data, command.Data.Take(data.Length));
            // The acknowledgement echoes the frame ID with 0x10 set and carries no data.
            _device.Write(Frame((byte)(command.FrameId | 0x10), deviceId));
            return command.Data;
        }

        private void WaitForAck(byte frameId, ushort deviceId) =>
            _device.WaitFor(_ => Sent(_device.Received).Any(f => f.Data.Length == 0 && f.FrameId == frameId && f.Device == deviceId));

        private static void WaitUntil(Func<bool> condition) => Assert.True(SpinWait.SpinUntil(condition, 5000));

        /// <summary>
        /// Opens the timer with this serial number and identifies it, as deviceId, with version 1.2.3.4.
        /// </summary>
        private ConnectedDevice IdentifyTimer(string serialNumber, ushort deviceId)
        {
            // Replaces the setting, so only this timer's serial number is listed.
            Environment.SetEnvironmentVariable("FTDI_DIRECT_DEVICES", serialNumber + "=" + _device.Path);
            _service = new D2XXcommService(new TextLogger(), _events);
            _service.SetupFtdiDevice(serialNumber);
            _service.RequestProductId();
            NextCommand(deviceId, 0xC1);
            // The timer's answer to 0xC1 carries version bytes 1, 2, 3, 4; the program must
            // acknowledge it as 0x15.
            _device.Write(Frame(0x05, deviceId, 0xC1, 1, 2, 3, 4));
            WaitForAck(0x15, deviceId);
            WaitUntil(() => _identified.Count == 1);
            return _identified[0];
        }

        [Fact]
        public void FindsTheAdaptersOfTheSettings()
        {
            var directory = Firmware.NewDirectory();
            var ttys = new[] { "a", "b", "c" }.Select(name => Path.Combine(directory, name)).ToArray();
            foreach (var tty in ttys)
            {
                File.WriteAllText(tty, string.Empty);
            }
            // FT03 points to a file that does not exist, so it must not be reported.
            Environment.SetEnvironmentVariable("FTDI_COM_DEVICES", $"FT01={ttys[0]};FT02={ttys[1]};FT03={directory}/unplugged");
            Environment.SetEnvironmentVariable("FTDI_DIRECT_DEVICES", $"TM01A={ttys[2]}");

            new FTDIDeviceDetectorService().GetAllDevices(out var comPortDevices, out var directDevices);

            // COM adapters are reported by TTY, direct adapters by serial number.
            Assert.Equal(new[] { ttys[0], ttys[1] }, comPortDevices);
            Assert.Equal(new[] { "TM01A" }, directDevices);
        }

        [Fact]
        public void IdentifiesATimerPort()
        {
            var timer = IdentifyTimer("TM01A", 0x0101);

            Assert.Equal(DeviceType.Gen7TimerPort, timer.DeviceType);
            Assert.Equal(new Version(1, 2, 3, 4), timer.Version);
            Assert.Same(_service, timer.CommService);
        }

        [Fact]
        public void UpdatesATimerPort()
        {
            IdentifyTimer("TM01A", 0x0101);

            _service.UploadFirmware(Firmware.UploadImage());
            // The upload opens with 0x10 and a packet count of 3; the test image needs three
            // 64-byte packets here.
            NextCommand(0x0101, 0x10, 0x00, 0x00, 0x03);
            // The timer asks for packet 2, the third, which holds UploadBytes at offset 14.
            _device.Write(Frame(0x06, 0x0101, 0x11, 0x00, 0x00, 0x02));
            var packet = NextCommand(0x0101, 0x12, 0x00, 0x00, 0x02);

            Assert.Equal(4 + 64, packet.Length);
            // Unlike the 7-bit packing in Firmware, the packet carries the bytes unchanged,
            // including those over 0x7F.
            Assert.Equal(Firmware.UploadBytes, packet.Skip(4 + 14).Take(7));
            WaitForAck(0x16, 0x0101);
            WaitUntil(() => _progress.Count == 1);
            // Packet 2 is reported as packet 3 of 3.
            Assert.Equal(3, _progress[0].CurrentPacket);
            Assert.Equal(3, _progress[0].TotalPackets);

            _device.Write(Frame(0x07, 0x0101, 0x13, 0x00, 0x00));
            WaitUntil(() => _completed.Count == 1);
            // The 0x13 answer ends the upload and gives slot 0, success true and status 0.
            Assert.Equal(Tuple.Create((byte)0, true, (byte)0), _completed[0]);
        }

        [Fact]
        public void UpdatesATimingControllerOnceItIsInTheDownloadModeAndState()
        {
            var controller = IdentifyTimer("TM01D", 0x0103);
            Assert.Equal(DeviceType.Gen7TimerTC, controller.DeviceType);

            _service.UploadFirmware(Firmware.UploadImage());
            // The controller is first queried with 0xC7. The first answer (0, 0) makes the program
            // send 0xB7 0x00 and query again.
            NextCommand(0x0103, 0xC7);
            _device.Write(Frame(0x06, 0x0103, 0xC7, 0x00, 0x00));
            NextCommand(0x0103, 0xB7, 0x00);
            _device.Write(Frame(0x07, 0x0103, 0xB7));
            NextCommand(0x0103, 0xC7);
            _device.Write(Frame(0x08, 0x0103, 0xC7, 0x01, 0x00));
            // Only after the second answer (1, 0) does the program send 0xEF, and only after that
            // reply does it start the 0x10 upload.
            NextCommand(0x0103, 0xEF, 0xFA, 0x0A, 0xBC);
            _device.Write(Frame(0x09, 0x0103, 0xEF, 0x01, 0xFA));

            NextCommand(0x0103, 0x10, 0x00, 0x00, 0x03);
        }

        [Fact]
        public void AnswersABadChecksumAndABadDestinationWithTheirAcksAndNothingElse()
        {
            Environment.SetEnvironmentVariable("FTDI_DIRECT_DEVICES", "TM01A=" + _device.Path);
            _service = new D2XXcommService(new TextLogger(), _events);
            _service.SetupFtdiDevice("TM01A");

            var corrupted = Frame(0x05, 0x0101, 0xC1, 1, 2, 3, 4);
            // Flipping a bit of the checksum must be answered with the ID plus 0x20, that is 0x25.
            corrupted[2] ^= 0x01;
            _device.Write(corrupted);
            WaitForAck(0x25, 0x0101);
            // A frame for device 0x0202 is answered with the ID plus 0x30, that is 0x36.
            _device.Write(Frame(0x06, 0x0202, 0xC1, 1, 2, 3, 4));
            WaitForAck(0x36, 0x0202);

            Thread.Sleep(300);
            Assert.Empty(_identified);
            // After the wait, the two acknowledgements are the only frames sent, and no device was
            // identified.
            Assert.Equal(2, Sent(_device.Received).Count);
        }

        [Fact]
        public void SendsAnUnacknowledgedPacketAgainAFewTimesAtMost()
        {
            Environment.SetEnvironmentVariable("FTDI_DIRECT_DEVICES", "TM01A=" + _device.Path);
            _service = new D2XXcommService(new TextLogger(), _events);
            _service.SetupFtdiDevice("TM01A");
            _service.UploadFirmware(Firmware.UploadImage());

            // The test never acknowledges, so the packet 1 request leaves the program repeating
            // its 0x12 packet.
            _device.Write(Frame(0x06, 0x0101, 0x11, 0x00, 0x00, 0x01));
            Func<int> packetsSent = () => Commands().Count(c => c.Data[0] == 0x12);
            _device.WaitFor(_ => packetsSent() >= 2);
            Thread.Sleep(500);

            // Within half a second after the second copy, at most three copies in all have been
            // sent.
            Assert.InRange(packetsSent(), 2, 3);
        }
    }
}
