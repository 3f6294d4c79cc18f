using System;
using System.IO;
using System.Linq;
using MultiSportFirmwareReprogrammer.Interfaces;
using MultiSportFirmwareReprogrammer.Services;

namespace MultiSportFirmwareReprogrammer.Tests
{
    /// <summary>
    /// Builds the firmware files that the tests feed to the program.
    /// </summary>
    internal static class Firmware
    {
        /// <summary>
        /// The seven bytes that the upload image holds at 0x8E; two of them are over 0x7f.
        /// </summary>
        public static readonly byte[] UploadBytes = { 0x01, 0x02, 0x83, 0x04, 0x05, 0x06, 0x87 };

        /// <summary>
        /// The same seven bytes as 7-bit packing sends them: the low seven bits of each, then a
        /// byte whose bit i is the high bit of byte i.
        /// </summary>
        public static readonly byte[] UploadBytesPacked = { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x44 };

        public static string NewDirectory()
        {
            var directory = Path.Combine(Path.GetTempPath(), "msfr-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            return directory;
        }

        /// <summary>
        /// One S-record line: type, count, address, data and checksum.
        /// </summary>
        public static string Record(string type, string address, params byte[] data)
        {
            var body = new[] { (byte)(address.Length / 2 + data.Length + 1) }
                .Concat(Enumerable.Range(0, address.Length / 2).Select(i => Convert.ToByte(address.Substring(i * 2, 2), 16)))
                .Concat(data).ToArray();
            var checksum = (byte)~body.Sum(b => b);
            return type + BitConverter.ToString(body).Replace("-", "") + checksum.ToString("X2");
        }

        /// <summary>
        /// A parser for an image that ends with UploadBytes at 0x8E: two 128-byte packets or three
        /// 64-byte ones, the bytes in the third 64-byte packet at offset 14, the first of its
        /// third group of seven.
        /// </summary>
        public static IS19Parser UploadImage()
        {
            var s19 = Path.Combine(NewDirectory(), "upload.s19");
            File.WriteAllLines(s19, new[] { Record("S1", "0000", 0x10, 0x20), Record("S1", "008E", UploadBytes) });
            return new S19ParserService().GetParserForFile(s19, 0xFF);
        }
    }
}
