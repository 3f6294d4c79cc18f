/*
 * Runs the console entry point from start to end against a pseudo-terminal that plays the device,
 * reached through the FTDI_COM_DEVICES variable, and captures its output. One test only identifies
 * a scoreboard. Another uploads a firmware package to a sub-device over the radio and then sets
 * time of day on both sub-devices, with the test answering each step. The third checks that a
 * missing package ends the start with a nonzero exit code.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using static MultiSportFirmwareReprogrammer.Tests.SerialCommServiceTests;

namespace MultiSportFirmwareReprogrammer.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Runs the console start with its output caught, and gives its exit code.
        /// </summary>
        private static int Run(StringWriter output, params string[] args)
        {
            var console = Console.Out;
            // The synchronized wrapper keeps writes from other threads, such as serial port
            // events, from interleaving. The original writer is put back in finally even if Main
            // throws.
            Console.SetOut(TextWriter.Synchronized(output));
            try
            {
                return Program.Main(args);
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        [Fact]
        public void IdentifiesAScoreboardOnAComPortAdapter()
        {
            using (var scoreboard = new PtyDevice())
            {
                // The reply is a wired frame whose last byte, 0x4b, is the 7-bit sum of the ten
                // bytes before it: 331 & 0x7f = 75.
                scoreboard.AnswerTo(new byte[] { 0x81, 0x1f, 0x00, 0x00 },
                    new byte[] { 0x80, 0x1f, 0x00, 0x07, (byte)'M', (byte)'S', 1, 3, 1, 0, 0x4b });
                Environment.SetEnvironmentVariable("FTDI_COM_DEVICES", "FT0001=" + scoreboard.Path);
                try
                {
                    var output = new StringWriter();

                    Assert.Equal(0, Run(output));
                    Assert.Contains("COM port devices: " + scoreboard.Path, output.ToString());
                    Assert.Contains("Device: Scoreboard5640 1.3.1", output.ToString());
                }
                finally
                {
                    // Cleared so that tests run later do not find this port.
                    Environment.SetEnvironmentVariable("FTDI_COM_DEVICES", null);
                }
            }
        }

        [Fact]
        public void UploadsToASubDeviceAndThenSetsTimeOfDayOnEachSubDevice()
        {
            var directory = Firmware.NewDirectory();
            File.WriteAllLines(Path.Combine(directory, "fw.s19"), new[] { Firmware.Record("S1", "0000", 0x10, 0x20) });
            File.WriteAllText(Path.Combine(directory, "fw.xml"),
                "<Firmware><Checksum>1A2B</Checksum><ProductType>Scoreboard5640</ProductType><Version>1.3.2</Version></Firmware>");
            var package = FirmwarePackageTests.MakePackage(directory, "fw.s19", "fw.xml");
            using (var adapter = new PtyDevice())
            {
                // The device's read loop writes each of these replies whenever its request shows
                // up. This lets the program identify the adapter and list its sub-devices without
                // the test stepping each exchange.
                adapter.AnswerTo(new byte[] { 0x81, 0x1f, 0x00, 0x00 }, Frame(0x00, (byte)'W', (byte)'A', 1, 2, 0, 0));
                adapter.AnswerTo(new byte[] { 0x81, 0x1f, 0x0f, 0x01 }, Frame(0x0f, 0x01));
                adapter.AnswerTo(new byte[] { 0x81, 0x1f, 0x18, 0x03 }, Frame(0x18, SevenBitMac(AdapterMac)));
                // Both sub-device frames go out in one reply, the scoreboard first, so it is
                // listed as the first sub-device.
                adapter.AnswerTo(new byte[] { 0x81, 0x1f, 0x18, 0x01 },
                    Frame(0x19, new byte[] { 0x00, (byte)'M', (byte)'S', 1, 3, 1, 5 }.Concat(SevenBitMac(ScoreboardMac)).ToArray())
                    .Concat(Frame(0x19, new byte[] { 0x01, (byte)'D', (byte)'C', 2, 0, 1, 6 }.Concat(SevenBitMac(ClockMac)).ToArray())).ToArray());
                Environment.SetEnvironmentVariable("FTDI_COM_DEVICES", "FT0001=" + adapter.Path);
                try
                {
                    var output = new StringWriter();
                    // The serial port's events run on the thread pool, and the time-of-day ack holds one
                    // for 1.75 s; the test host's own threads must not make them wait.
                    ThreadPool.SetMinThreads(16, 16);
                    // Main blocks until the whole sequence ends, so it runs on its own
                    // long-running thread while this thread plays the device.
                    var run = Task.Factory.StartNew(() => Run(output, package, "timeofday", "on"), TaskCreationOptions.LongRunning);

                    var escape = EnterDirectRadioMode(adapter);
                    // The first whole API frame sent after direct radio mode is confirmed must
                    // carry the scoreboard's MAC at data offsets 2 to 9.
                    Assert.True(TryApiFrame(adapter.WaitFor(received => TryApiFrame(received, out _)), out var notify));
                    Assert.Equal(ScoreboardMac, notify.Skip(2).Take(8));
                    adapter.Clear();
                    // The scoreboard reports the upload complete; the start then has to leave direct radio mode.
                    adapter.Write(RadioFrame(ScoreboardMac, new byte[] { 0x80, 0x04, 0x1f, 0x0b, 0x2a, 0x00 }));
                    adapter.WaitFor(escape);
                    adapter.Clear();
                    adapter.Write(Frame(0x0f, 0x05));

                    // Time of day is set on the scoreboard first and on the clock second, the
                    // order in which the sub-devices were listed.
                    PlayTimeOfDayOn(adapter, ScoreboardMac);
                    PlayTimeOfDayOn(adapter, ClockMac);

                    // After the second sub-device, the program must send exactly these four bytes
                    // within 10 s; Assert.Equal fails if any more arrive.
                    Assert.Equal(new byte[] { 0x81, 0x1f, 0x0f, 0x00 }, adapter.WaitFor(received => received.Length >= 4, 10000));
                    Assert.Equal(0, run.Result);
                    Assert.Contains("Upload complete: slot 0, success True, status 0", output.ToString());
                }
                finally
                {
                    Environment.SetEnvironmentVariable("FTDI_COM_DEVICES", null);
                }
            }
        }

        [Fact]
        public void APackageThatDoesNotExistStopsTheStart()
        {
            var output = new StringWriter();

            Assert.NotEqual(0, Run(output, "/nonexistent/firmware.fwp"));
            Assert.Contains("Cannot open the firmware package /nonexistent/firmware.fwp", output.ToString());
        }
    }
}
