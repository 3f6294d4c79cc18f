/*
 * Tests three helpers on their own: the logger's dated files under the working directory, the
 * string encryption round trip with its empty-input checks, and the legal device list, which comes
 * from an embedded resource or is replaced from a text file.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using MultiSportFirmwareReprogrammer.Helpers;
using MultiSportFirmwareReprogrammer.Services;
using Xunit;

namespace MultiSportFirmwareReprogrammer.Tests
{
    public class LibraryTests
    {
        [Fact]
        public void LoggerWritesStampedPrefixedEntriesToDatedFilesAndStartsANewOneOnRequest()
        {
            // The working directory belongs to the whole process, and the logger writes relative
            // to it, so it is saved here and restored in the finally block.
            var workingDirectory = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(Firmware.NewDirectory());
            try
            {
                var logger = new Logger();
                // 61.5 seconds is written as minutes, seconds and four fractional digits,
                // "01:01.5000", which is what the asserts below expect.
                var stamp = TimeSpan.FromSeconds(61.5);
                logger.Log(stamp, Category.Debug, "first");
                logger.Log(stamp, Category.Warning, "second of {0}", "two");
                // After this call, entries go to a new file whose name starts "run1 - ", and the
                // first two entries must stay in the earlier file.
                logger.UpdateLogFilePath("run");
                logger.Log(stamp, Category.Error, "third");

                var logs = Path.Combine(Directory.GetCurrentDirectory(), "DEBUG LOGS");
                // Reads the single .txt file that has, or lacks, the run prefix. SingleOrDefault
                // throws if two files match, and an absent file reads as empty.
                string Content(bool run) => Directory.GetFiles(logs, "*.txt").Where(f => Path.GetFileName(f).StartsWith("run1 - ") == run)
                    .Select(File.ReadAllText).SingleOrDefault() ?? string.Empty;
                // The test waits up to 5 s for the last entry instead of assuming it is written
                // when Log returns.
                Assert.True(SpinWait.SpinUntil(() => Content(true).Contains("third"), 5000));
                var first = Content(false);
                Assert.Contains("01:01.5000\tDEBUG: first", first);
                Assert.Contains("01:01.5000\tWARNING: second of two", first);
                Assert.DoesNotContain("third", first);
                Assert.Contains("01:01.5000\tERROR: third", Content(true));
            }
            finally
            {
                Directory.SetCurrentDirectory(workingDirectory);
            }
        }

        [Fact]
        public void CryptoServiceDecryptsWhatItEncryptedAndRefusesEmptyInput()
        {
            var crypto = new CryptoService();

            var cipherText = crypto.EncryptStringAES("firmware key 1.3.1", "shared secret");

            Assert.NotEqual("firmware key 1.3.1", cipherText);
            Assert.Equal("firmware key 1.3.1", crypto.DecryptStringAES(cipherText, "shared secret"));
            Assert.Throws<ArgumentNullException>(() => crypto.EncryptStringAES(string.Empty, "shared secret"));
            Assert.Throws<ArgumentNullException>(() => crypto.EncryptStringAES("text", string.Empty));
            Assert.Throws<ArgumentNullException>(() => crypto.DecryptStringAES(string.Empty, "shared secret"));
        }

        [Fact]
        public void LegalDevicesComeFromTheResourceAndAFileReplacesThem()
        {
            // The list is cached in a static field. Clearing it by reflection makes the next read
            // load from the resource again, and the finally block clears it so later tests do not
            // see the file's values.
            var cache = typeof(LegalDevices).GetField("_allLegalDevices", BindingFlags.NonPublic | BindingFlags.Static);
            cache.SetValue(null, null);
            try
            {
                Assert.Equal(new ushort[] { 0x0101, 0x0103 }, LegalDevices.AllLegalDevices);

                var file = Path.Combine(Firmware.NewDirectory(), "legal.txt");
                // Of these lines, "not hex" is skipped and "0a0b" repeats "0A0B" when case is
                // ignored, so two values remain.
                File.WriteAllLines(file, new[] { "0A0B", "not hex", "0a0b", "1C2D" });
                LegalDevices.UpdateLegalDevices(file);
                Assert.Equal(new ushort[] { 0x0A0B, 0x1C2D }, LegalDevices.AllLegalDevices);

                // A missing file leaves the list that the file loaded before in place.
                LegalDevices.UpdateLegalDevices(file + ".missing");
                Assert.Equal(new ushort[] { 0x0A0B, 0x1C2D }, LegalDevices.AllLegalDevices);
            }
            finally
            {
                cache.SetValue(null, null);
            }
        }
    }
}
