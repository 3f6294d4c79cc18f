/*
 * Drives SerialCommService against a PtyDevice and records the events it publishes in lists. xUnit
 * makes a new instance for each test, so each test gets a fresh service and device. Helpers build
 * the device's side of the exchange: wired frames with a 7-bit checksum, MAC addresses split into
 * seven-bit bytes, escaped API frames and radio packets. TryApiFrame reads API frames back out of
 * what the service sent. Each step waits for a request, clears the buffer, writes the reply, and
 * then waits for an event or the next request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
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
    /// Each job of SerialCommService, with the test playing the device on a pseudo-terminal.
    /// </summary>
    public sealed class SerialCommServiceTests : IDisposable
    {
        internal static readonly byte[] AdapterMac = { 0x00, 0x13, 0xA2, 0x00, 0x40, 0x8B, 0x9C, 0x01 };
        internal static readonly byte[] ScoreboardMac = { 0x00, 0x13, 0xA2, 0x00, 0x41, 0x22, 0x83, 0xF0 };
        internal static readonly byte[] ClockMac = { 0x00, 0x13, 0xA2, 0x00, 0x41, 0x22, 0x04, 0x05 };

        private readonly PtyDevice _device = new PtyDevice();
        private readonly SerialCommService _service;
        /// <summary>
        /// Filled by the event subscriptions in the constructor. Tests poll these lists with
        /// WaitUntil instead of reading them at once.
        /// </summary>
        private readonly List<ConnectedDevice> _identified = new List<ConnectedDevice>();
        private readonly List<UploadProgress> _progress = new List<UploadProgress>();
        private readonly List<Tuple<byte, bool, byte>> _completed = new List<Tuple<byte, bool, byte>>();

        public SerialCommServiceTests()
        {
            var events = new EventAggregator();
            events.GetEvent<ProductIdReceivedEvent>().Subscribe(_identified.Add);
            events.GetEvent<UploadProgressEvent>().Subscribe(_progress.Add);
            events.GetEvent<UploadCompleteEvent>().Subscribe(_completed.Add);
            _service = new SerialCommService(new TextLogger(), events);
            _service.SetupSerialPort(_device.Path);
        }

        public void Dispose()
        {
            _service.Dispose();
            _device.Dispose();
        }

        /// <summary>
        /// A wired frame: 0x80 0x1f CMD LEN DATA... CHECKSUM, the checksum the 7-bit sum before it.
        /// </summary>
        internal static byte[] Frame(byte command, params byte[] data)
        {
            // Example: Frame(0x0f, 0x01) gives 80 1f 0f 02 01, with the length byte equal to the
            // data count plus one. Its checksum is 177 & 0x7f = 0x31.
            var frame = new byte[] { 0x80, 0x1f, command, (byte)(data.Length + 1) }.Concat(data).ToList();
            frame.Add((byte)(frame.Sum(b => b) & 0x7f));
            return frame.ToArray();
        }

        /// <summary>
        /// A MAC address as the wire carries it: the low seven bits of each byte, then the high
        /// bits as two nibble bytes.
        /// </summary>
        internal static byte[] SevenBitMac(byte[] mac)
        {
            // Bit i of highBits is the top bit of mac[i]. For AdapterMac, bytes 2, 5 and 6 (0xA2,
            // 0x8B, 0x9C) have that bit set, giving 4 + 32 + 64 = 0x64. The result is the low bits
            // 00 13 22 00 40 0B 1C 01, then 0x04, then 0x06.
            var highBits = Enumerable.Range(0, 8).Sum(i => (mac[i] >> 7) << i);
            return mac.Select(b => (byte)(b & 0x7f)).Concat(new[] { (byte)(highBits & 0x0f), (byte)(highBits >> 4) }).ToArray();
        }

        /// <summary>
        /// An API frame: 0x7e, then length, data and checksum, each of 0x7e 0x7d 0x11 0x13 escaped.
        /// </summary>
        internal static byte[] ApiFrame(byte[] data)
        {
            // The length takes two bytes, high byte first. The checksum is 0xff minus the data
            // sum, cut to its low byte by the cast.
            var body = new[] { (byte)(data.Length >> 8), (byte)data.Length }.Concat(data)
                .Concat(new[] { (byte)(0xff - data.Sum(b => b)) });
            var frame = new List<byte> { 0x7e };
            foreach (var b in body)
            {
                // The opening 0x7e itself is not escaped. For example, a 0x7e inside the body is
                // sent as 0x7d 0x5e.
                frame.AddRange(b == 0x7e || b == 0x7d || b == 0x11 || b == 0x13 ? new[] { (byte)0x7d, (byte)(b ^ 0x20) } : new[] { b });
            }
            return frame.ToArray();
        }

        /// <summary>
        /// A radio packet received from the sub-device at mac: a 64-bit receive API frame with
        /// signal strength 0x28, no options, and the payload mapped as the radio carries it.
        /// </summary>
        internal static byte[] RadioFrame(byte[] mac, byte[] payload) =>
            ApiFrame(new byte[] { 0x80 }.Concat(mac).Concat(new byte[] { 0x28, 0x00 }).Concat(payload.Select(Encryptor.MapByte)).ToArray());

        /// <summary>
        /// Finds the first whole API frame in what the program sent, and gives its data.
        /// </summary>
        internal static bool TryApiFrame(byte[] received, out byte[] data)
        {
            data = null;
            var unescaped = new List<byte>();
            // With no 0x7e present, IndexOf gives -1 and i starts at 0, where the i > 0 test stops
            // the loop at once. Everything after the first 0x7e is unescaped, and a 0x7d as the
            // very last byte is kept as it is.
            for (var i = Array.IndexOf(received, (byte)0x7e) + 1; i > 0 && i < received.Length; i++)
            {
                unescaped.Add(received[i] == 0x7d && i + 1 < received.Length ? (byte)(received[++i] ^ 0x20) : received[i]);
            }
            // Both length bytes, the data and the checksum must have arrived. A partial frame
            // returns false, so WaitFor keeps polling.
            if (unescaped.Count < 2 || unescaped.Count < 3 + (unescaped[0] << 8 | unescaped[1]))
            {
                return false;
            }
            data = unescaped.Skip(2).Take(unescaped[0] << 8 | unescaped[1]).ToArray();
            // A wrong checksum fails the test here instead of returning false.
            Assert.Equal((byte)(0xff - data.Sum(b => b)), unescaped[2 + data.Length]);
            return true;
        }

        private byte[] WaitForApiFrame()
        {
            byte[] data = null;
            // data is reassigned on every poll; the value from the poll where the condition held
            // is the one returned.
            _device.WaitFor(received => TryApiFrame(received, out data));
            return data;
        }

        /// <summary>
        /// Waits for the enter-direct-radio-mode command, confirms it, and gives its escape sequence.
        /// </summary>
        internal static byte[] EnterDirectRadioMode(PtyDevice device)
        {
            var at = device.WaitFor(0x81, 0x1f, 0x0f, 0x04);
            // Waiting for at + 10 bytes makes sure all six escape bytes that follow the four-byte
            // command have arrived.
            var escape = device.WaitFor(received => received.Length >= at + 10).Skip(at + 4).Take(6).ToArray();
            // Cleared before the confirmation, so later waits only see what the service sends
            // after it.
            device.Clear();
            device.Write(Frame(0x0f, 0x04));
            return escape;
        }

        /// <summary>
        /// Plays the adapter through one time-of-day command: direct radio mode is confirmed, "on"
        /// must go to mac before the escape, and leaving direct radio mode is confirmed.
        /// </summary>
        internal static void PlayTimeOfDayOn(PtyDevice device, byte[] mac)
        {
            var escape = EnterDirectRadioMode(device);
            // The command frame must come before the escape, so the wait is for bytes that end
            // with the escape and have something in front of it.
            var sent = device.WaitFor(received => received.Length > 6 && received.Skip(received.Length - 6).SequenceEqual(escape));

            Assert.True(TryApiFrame(sent, out var command));
            // In the API frame data the MAC sits at offsets 2 to 9, and the mapped payload starts
            // at offset 11.
            Assert.Equal(mac, command.Skip(2).Take(8));
            Assert.Equal(new byte[] { 0x80, 0x03, 0x1f, 0x1b, 0x03, 0x40, 0x00 }, command.Skip(11).Select(Encryptor.UnmapByte));

            device.Clear();
            device.Write(Frame(0x0f, 0x05));
        }

        private static void WaitUntil(Func<bool> condition) => Assert.True(SpinWait.SpinUntil(condition, 5000));

        /// <summary>
        /// Identifies a wireless adapter: its id, then, in firmware mode, its base MAC address.
        /// </summary>
        private ConnectedDevice IdentifyAdapter()
        {
            _service.RequestProductId();
            _device.WaitFor(0x81, 0x1f, 0x00, 0x00);
            _device.Write(Frame(0x00, (byte)'W', (byte)'A', 1, 2, 0, 0));
            WaitUntil(() => _identified.Count == 1);
            _device.WaitFor(0x81, 0x1f, 0x0f, 0x01);
            _device.Clear();
            _device.Write(Frame(0x0f, 0x01));
            // Both requests must arrive back to back, in this order, before the MAC is answered.
            _device.WaitFor(0x81, 0x1f, 0x18, 0x03, 0x81, 0x1f, 0x18, 0x02);
            _device.Write(Frame(0x18, SevenBitMac(AdapterMac)));
            // The event adds the adapter first, and its MAC is filled in later on that same
            // object.
            WaitUntil(() => _identified[0].MacAddress != null);
            return _identified[0];
        }

        /// <summary>
        /// Lists two sub-devices, the first of them answering twice.
        /// </summary>
        private void ListSubDevices(ConnectedDevice adapter)
        {
            _device.Clear();
            _service.GetSubDevices();
            _device.WaitFor(0x81, 0x1f, 0x18, 0x01);
            // The first byte differs between the two frames (0x00 and 0x01). The scoreboard frame
            // is written a second time to check that it is not listed twice.
            var scoreboard = Frame(0x19, new byte[] { 0x00, (byte)'M', (byte)'S', 1, 3, 1, 5 }.Concat(SevenBitMac(ScoreboardMac)).ToArray());
            _device.Write(scoreboard);
            _device.Write(Frame(0x19, new byte[] { 0x01, (byte)'D', (byte)'C', 2, 0, 1, 6 }.Concat(SevenBitMac(ClockMac)).ToArray()));
            _device.Write(scoreboard);
            WaitUntil(() => adapter.SubDevices.Count == 2);
            // Gives the service time to handle the repeated frame, so a duplicate would already
            // have been added when the count is checked.
            Thread.Sleep(300);
        }

        [Fact]
        public void IdentifiesAWirelessAdapterAndDropsAFrameWithAWrongChecksum()
        {
            _service.RequestProductId();
            _device.WaitFor(0x81, 0x1f, 0x00, 0x00);
            var corrupted = Frame(0x00, (byte)'W', (byte)'A', 1, 2, 0, 0);
            // Flipping the low bit of the checksum leaves the rest of the frame intact, so only
            // the checksum check can reject it.
            corrupted[corrupted.Length - 1] ^= 0x01;
            _device.Write(corrupted);
            // Waits so that a wrongly accepted frame would have raised its event before the list
            // is checked.
            Thread.Sleep(300);
            Assert.Empty(_identified);
            // Cleared so that the old request cannot satisfy the first wait in IdentifyAdapter.
            _device.Clear();

            var adapter = IdentifyAdapter();

            Assert.Single(_identified);
            Assert.Equal(DeviceType.Wa2, adapter.DeviceType);
            Assert.Equal(new Version(1, 2, 0), adapter.Version);
            Assert.Same(_service, adapter.CommService);
            Assert.Equal(AdapterMac, adapter.MacAddress.GetAddressBytes());
            Assert.Equal("Wa2 1.2.0 (00-13-A2-00-40-8B-9C-01)", adapter.Description);
        }

        [Fact]
        public void ListsEachSubDeviceOnce()
        {
            var adapter = IdentifyAdapter();

            ListSubDevices(adapter);

            Assert.Equal(2, adapter.SubDevices.Count);
            var scoreboard = adapter.SubDevices[0];
            Assert.Equal(DeviceType.Scoreboard5640, scoreboard.DeviceType);
            Assert.Equal(new Version(1, 3, 1), scoreboard.Version);
            Assert.Equal(5, scoreboard.ModuleAddress);
            Assert.Equal(ScoreboardMac, scoreboard.MacAddress.GetAddressBytes());
            Assert.Same(adapter, scoreboard.ParentDevice);
            Assert.Same(_service, scoreboard.CommService);
            var clock = adapter.SubDevices[1];
            Assert.Equal(DeviceType.DeckClock5641, clock.DeviceType);
            Assert.Equal(new Version(2, 0, 1), clock.Version);
            Assert.Equal(6, clock.ModuleAddress);
            Assert.Equal(ClockMac, clock.MacAddress.GetAddressBytes());
        }

        [Fact]
        public void UploadsFirmwareOverTheWire()
        {
            _service.UploadFirmware(Firmware.UploadImage());
            _device.WaitFor(0x81, 0x1f, 0x0f, 0x01);
            _device.Clear();

            _device.Write(Frame(0x0f, 0x01));
            // The last byte is the request's own checksum: 0x81 + 0x1f + 0x08 + 0x03 + 0x00 + 0x02
            // = 173, and 173 & 0x7f = 0x2d.
            _device.WaitFor(0x81, 0x1f, 0x08, 0x03, 0x00, 0x02, 0x2d);
            _device.Clear();
            _device.Write(Frame(0x09, 0x00, 0x01));
            var packet = _device.WaitFor(received => received.Length >= 160);

            Assert.Equal(160, packet.Length);
            Assert.Equal(new byte[] { 0x81, 0x1f, 0x0a, 0x7f, 0x1c, 0x00, 0x01 }, packet.Take(7));
            Assert.Equal(Firmware.UploadBytesPacked, packet.Skip(7 + 16).Take(8));
            // Wired packets end in the same 7-bit sum as frames, here taken over all 159 bytes
            // before it.
            Assert.Equal(packet.Take(159).Sum(b => b) & 0x7f, packet[159]);
            WaitUntil(() => _progress.Count == 1);
            Assert.Equal(2, _progress[0].CurrentPacket);
            Assert.Equal(2, _progress[0].TotalPackets);

            // An empty 0x0b frame from the device ends the upload, which is published as (0, true,
            // 0).
            _device.Write(Frame(0x0b));
            WaitUntil(() => _completed.Count == 1);
            Assert.Equal(Tuple.Create((byte)0, true, (byte)0), _completed[0]);
        }

        [Fact]
        public void UploadsFirmwareToTheAdapterItselfOnceOutOfDirectRadioMode()
        {
            IdentifyAdapter();
            _service.EnterDirectRadioMode();
            var escape = EnterDirectRadioMode(_device);
            // Lets the service handle the confirmation before the upload starts.
            Thread.Sleep(300);

            _service.UploadFirmware(Firmware.UploadImage());
            // While in direct radio mode, the service first sends the escape sequence and waits
            // for the 0x0f 0x05 confirmation. Only then does the wired upload begin as it does
            // over the wire.
            _device.WaitFor(escape);
            _device.Clear();
            _device.Write(Frame(0x0f, 0x05));
            _device.WaitFor(0x81, 0x1f, 0x0f, 0x01);
            _device.Clear();
            _device.Write(Frame(0x0f, 0x01));
            _device.WaitFor(0x81, 0x1f, 0x08, 0x03, 0x00, 0x02, 0x2d);
        }

        [Fact]
        public void UploadsFirmwareOverTheRadioToASubDevice()
        {
            var adapter = IdentifyAdapter();
            ListSubDevices(adapter);
            _device.Clear();

            _service.UploadFirmware(Firmware.UploadImage(), adapter.SubDevices[0]);
            // Ten bytes: the four-byte command and its six-byte escape sequence.
            var enterDirectRadioMode = _device.WaitFor(received => received.Length >= 10);
            Assert.Equal(new byte[] { 0x81, 0x1f, 0x0f, 0x04 }, enterDirectRadioMode.Take(4));
            _device.Clear();
            _device.Write(Frame(0x0f, 0x04));
            var notify = WaitForApiFrame();

            Assert.Equal(new byte[] { 0x00 }, notify.Take(1));
            Assert.Equal(ScoreboardMac, notify.Skip(2).Take(8));
            var notifyPayload = notify.Skip(11).Select(Encryptor.UnmapByte).ToArray();
            Assert.Equal(new byte[] { 0x85, 0x06, 0x1f, 0x08, 0x03, 0x00, 0x03 }, notifyPayload.Take(7));

            _device.Clear();
            // The checksum expression gives 173 & 0x7f = 0x2d, and the request reaches the service
            // as a radio packet from the scoreboard.
            var request = new byte[] { 0x80, 0x07, 0x1f, 0x09, 0x03, 0x00, 0x02, (0x9f + 0x09 + 0x03 + 0x02) & 0x7f, 0x00 };
            _device.Write(RadioFrame(ScoreboardMac, request));
            var packet = WaitForApiFrame();

            Assert.Equal(ScoreboardMac, packet.Skip(2).Take(8));
            var packetPayload = packet.Skip(11).Select(Encryptor.UnmapByte).ToArray();
            // Over the radio the payload is 89 bytes, against 160 over the wire, and the same
            // image takes 3 packets instead of 2.
            Assert.Equal(89, packetPayload.Length);
            Assert.Equal(new byte[] { 0x85, 0x56, 0x1f, 0x0a, 0x53, 0x00, 0x02 }, packetPayload.Take(7));
            Assert.Equal(Firmware.UploadBytesPacked, packetPayload.Skip(7 + 16).Take(8));
            WaitUntil(() => _progress.Count == 1);
            Assert.Equal(3, _progress[0].CurrentPacket);
            Assert.Equal(3, _progress[0].TotalPackets);
        }

        [Fact]
        public void SetsTimeOfDayOnASubDeviceOverTheRadio()
        {
            // No adapter is identified first; the service gets the sub-device's MAC directly.
            _service.ChangeTimeOfDay(true, false, new PhysicalAddress(ClockMac));

            PlayTimeOfDayOn(_device, ClockMac);
            Thread.Sleep(300);
            // After leaving direct radio mode, the next product id request must be the only thing
            // the service sends.
            _service.RequestProductId();
            Assert.Equal(new byte[] { 0x81, 0x1f, 0x00, 0x00 }, _device.WaitFor(received => received.Length >= 4));
        }
    }
}
