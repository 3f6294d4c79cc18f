/*
 * Checks that a .fwp zip opens into an S-record file and an XML description, and that the image
 * parser places records of every address width and fills the gaps. It also checks that a package
 * without its XML is refused.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using MultiSportFirmwareReprogrammer.Models;
using MultiSportFirmwareReprogrammer.Services;
using Xunit;

namespace MultiSportFirmwareReprogrammer.Tests
{
    public class FirmwarePackageTests
    {
        /// <summary>
        /// Each entry is a file in the directory, stored under its bare name.
        /// </summary>
        internal static string MakePackage(string directory, params string[] entries)
        {
            var package = Path.Combine(directory, "firmware.fwp");
            using (var zip = ZipFile.Open(package, ZipArchiveMode.Create))
            {
                foreach (var entry in entries)
                {
                    zip.CreateEntryFromFile(Path.Combine(directory, entry), entry);
                }
            }
            return package;
        }

        [Fact]
        public void OpensAPackageIntoItsImageAndDescription()
        {
            var directory = Firmware.NewDirectory();
            // S0 is a header and S9 an end record; S1, S2 and S3 carry 16-, 24- and 32-bit
            // addresses.
            File.WriteAllLines(Path.Combine(directory, "fw.s19"), new[]
            {
                Firmware.Record("S0", "0000", 0x48, 0x44),
                Firmware.Record("S1", "0002", 0xA1, 0xA2),
                Firmware.Record("S2", "000081", 0xB1),
                Firmware.Record("S3", "00000101", 0xC1, 0xC2, 0xC3),
                Firmware.Record("S9", "0000"),
            });
            File.WriteAllText(Path.Combine(directory, "fw.xml"),
                "<Firmware><Checksum>1A2B</Checksum><ProductType>Scoreboard5640</ProductType><Version>1.3.1</Version></Firmware>");
            var package = MakePackage(directory, "fw.s19", "fw.xml");

            Assert.True(FwpUnzipper.TryUnzip(package, out var s19Path, out var xmlPath));
            Assert.True(XmlParser.TryParse(xmlPath, out var checksum, out var productType, out var version));
            Assert.Equal("1A2B", checksum);
            Assert.Equal(DeviceType.Scoreboard5640, productType);
            Assert.Equal(new Version(1, 3, 1), version);

            var parser = new S19ParserService().GetParserForFile(s19Path, 0xEE);
            // The highest byte is at 0x103 (259), which falls in 128-byte packet 2 (bytes 256 to
            // 383), so there are three packets, 384 bytes in all.
            Assert.Equal(3, parser.PacketCount);
            var image = Enumerable.Range(0, 3).SelectMany(parser.GetPacket).ToArray();
            // Every byte that no record sets holds the fill byte 0xEE.
            var expected = Enumerable.Repeat((byte)0xEE, 384).ToArray();
            expected[0x02] = 0xA1;
            expected[0x03] = 0xA2;
            expected[0x81] = 0xB1;
            expected[0x101] = 0xC1;
            expected[0x102] = 0xC2;
            expected[0x103] = 0xC3;
            Assert.Equal(expected, image);

            var reversed = Path.Combine(directory, "reversed.s19");
            // Reversed record order must give the same packet count, so the parser does not depend
            // on records being in address order.
            File.WriteAllLines(reversed, File.ReadAllLines(s19Path).Reverse());
            Assert.Equal(3, new S19ParserService().GetParserForFile(reversed, 0xEE).PacketCount);
        }

        [Fact]
        public void APackageWithoutItsXmlDoesNotOpen()
        {
            var directory = Firmware.NewDirectory();
            File.WriteAllLines(Path.Combine(directory, "fw.s19"), new[] { Firmware.Record("S1", "0000", 0x01) });

            // The zip holds only the S-record file, so TryUnzip must return false.
            Assert.False(FwpUnzipper.TryUnzip(MakePackage(directory, "fw.s19"), out _, out _));
        }
    }
}
