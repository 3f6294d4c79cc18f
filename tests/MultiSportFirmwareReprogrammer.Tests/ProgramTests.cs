using System;
using System.IO;
using Xunit;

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
