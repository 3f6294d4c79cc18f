/*
 * Runs the reprogrammer from the command line with the optional arguments "[PACKAGE.fwp]
 * [timeofday on|off|leader]". If a package is given, it opens it into a parser and a product type.
 * It then makes one comm service per FTDI adapter found, and collects the devices that answer a
 * product ID request through events on a shared aggregator. Next it lists the sub-devices of radio
 * adapters and table tops, and uploads the firmware to every device and sub-device of the
 * package's type, one upload at a time. After that it sends the time-of-day command to every
 * sub-device, shuts the services down, and returns 0, or 1 when nothing answered.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Microsoft.Practices.Prism.Events;
using Microsoft.Practices.Prism.Logging;
using MultiSportFirmwareReprogrammer.Events;
using MultiSportFirmwareReprogrammer.Interfaces;
using MultiSportFirmwareReprogrammer.Models;
using MultiSportFirmwareReprogrammer.Services;

namespace MultiSportFirmwareReprogrammer
{
    /// <summary>
    /// Console start, in place of the WPF window and bootstrapper that are not in the files: it makes
    /// the services, joins them as the window did, and runs the jobs that its arguments name.
    /// Usage: MultiSportFirmwareReprogrammer [PACKAGE.fwp] [timeofday on|off|leader]
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Bounds each round of waiting for answers: the product IDs, then, per adapter, its MAC
        /// address and its first sub-device.
        /// </summary>
        private static readonly TimeSpan AnswerBound = TimeSpan.FromSeconds(3);
        /// <summary>
        /// Measured from the last progress event, not from the start, so a long upload that keeps
        /// reporting progress is not cut off.
        /// </summary>
        private static readonly TimeSpan UploadQuietBound = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Pause after each time-of-day command, so its reply arrives before the next sub-device is
        /// addressed.
        /// </summary>
        private static readonly TimeSpan TimeOfDayWait = TimeSpan.FromMilliseconds(2500);
        private static readonly TimeSpan EscapeWait = TimeSpan.FromMilliseconds(500);

        public static int Main(string[] args)
        {
            // Hooks assembly resolution for assemblies embedded in the executable; it must run
            // before any type from them is touched.
            Costura.AssemblyLoader.Attach();

            var arguments = args.ToList();
            var timeOfDay = arguments.IndexOf("timeofday");
            // The mode is the word after "timeofday", or null when "timeofday" is the last
            // argument.
            var timeOfDayMode = timeOfDay >= 0 && timeOfDay + 1 < arguments.Count ? arguments[timeOfDay + 1] : null;
            // A missing or unknown mode exits with 2: "x.fwp timeofday" gives index 1 and no next
            // word, so mode is null.
            if (timeOfDay >= 0 && timeOfDayMode != "on" && timeOfDayMode != "off" && timeOfDayMode != "leader")
            {
                Console.WriteLine("Usage: MultiSportFirmwareReprogrammer [PACKAGE.fwp] [timeofday on|off|leader]");
                return 2;
            }
            // The package is the first argument unless that argument is "timeofday": "fw.fwp
            // timeofday on" gives fw.fwp, while "timeofday on" gives no package.
            var package = timeOfDay == 0 ? null : arguments.FirstOrDefault();

            IS19Parser parser = null;
            var productType = DeviceType.None;
            if (package != null)
            {
                string s19Path, xmlPath, checksum;
                Version version;
                if (!FwpUnzipper.TryUnzip(package, out s19Path, out xmlPath) ||
                    !XmlParser.TryParse(xmlPath, out checksum, out productType, out version))
                {
                    Console.WriteLine("Cannot open the firmware package " + package);
                    return 1;
                }
                Console.WriteLine("Package: {0} {1}, checksum {2}", productType, version, checksum);
                // 0xFF fills the image bytes that no S-record covers.
                parser = new S19ParserService().GetParserForFile(s19Path, 0xFF);
            }

            var eventAggregator = new EventAggregator();
            var logger = new TextLogger();
            var devices = new List<ConnectedDevice>();
            var lastActivity = Stopwatch.StartNew();
            var uploadDone = new ManualResetEventSlim();
            // Publish runs subscribers on the publisher's thread, so this list is locked here and
            // wherever the main thread reads it.
            eventAggregator.GetEvent<ProductIdReceivedEvent>().Subscribe(device =>
            {
                Console.WriteLine("Device: " + device.Description);
                lock (devices)
                {
                    devices.Add(device);
                }
            });
            eventAggregator.GetEvent<UploadProgressEvent>().Subscribe(progress =>
            {
                Console.WriteLine("Upload: {0}/{1}", progress.CurrentPacket, progress.TotalPackets);
                // Restarting on each packet is what keeps Upload's quiet bound from expiring.
                lastActivity.Restart();
            });
            eventAggregator.GetEvent<UploadCompleteEvent>().Subscribe(result =>
            {
                Console.WriteLine("Upload complete: slot {0}, success {1}, status {2}", result.Item1, result.Item2, result.Item3);
                uploadDone.Set();
            });

            IEnumerable<string> comPortDevices, directDevices;
            // COM port devices come back as port names, and direct devices as serial numbers.
            new FTDIDeviceDetectorService().GetAllDevices(out comPortDevices, out directDevices);
            Console.WriteLine("COM port devices: " + string.Join(", ", comPortDevices));
            Console.WriteLine("Direct devices: " + string.Join(", ", directDevices));

            var services = new List<ICommService>();
            foreach (var comPort in comPortDevices)
            {
                var service = new SerialCommService(logger, eventAggregator);
                service.SetupSerialPort(comPort);
                service.RequestProductId();
                services.Add(service);
            }
            foreach (var serialNumber in directDevices)
            {
                var service = new D2XXcommService(logger, eventAggregator);
                service.SetupFtdiDevice(serialNumber);
                service.RequestProductId();
                services.Add(service);
            }
            // Ends when every service has answered, or after three seconds; a silent adapter only
            // leaves fewer devices identified.
            SpinWait.SpinUntil(() => { lock (devices) { return devices.Count >= services.Count; } }, AnswerBound);
            List<ConnectedDevice> identified;
            lock (devices)
            {
                // Works from a copy, so answers that come later cannot change the list during the
                // loops below.
                identified = devices.ToList();
            }

            // A wireless adapter or table top is identified once it has given its MAC address.
            foreach (var device in identified.Where(d => d.DeviceType == DeviceType.Wa2 || d.DeviceType == DeviceType.TableTop))
            {
                SpinWait.SpinUntil(() => device.MacAddress != null, AnswerBound);
                device.CommService.GetSubDevices();
                // A wait for the first sub-device only; the half second after it lets the rest of
                // the list arrive.
                SpinWait.SpinUntil(() => device.SubDevices.Count > 0, AnswerBound);
                Thread.Sleep(500);
                foreach (var subDevice in device.SubDevices.ToList())
                {
                    Console.WriteLine("Sub-device of {0}: {1}", device.DeviceType, subDevice.Description);
                }
            }

            if (parser != null)
            {
                foreach (var device in identified.Where(d => d.DeviceType == productType))
                {
                    Upload(() => device.CommService.UploadFirmware(parser));
                }
                // A sub-device is reached through its parent's service. ToList fixes the set
                // before uploads start.
                foreach (var subDevice in identified.SelectMany(d => d.SubDevices).Where(s => s.DeviceType == productType).ToList())
                {
                    Upload(() => subDevice.ParentDevice.CommService.UploadFirmware(parser, subDevice));
                    // The radio upload leaves the adapter in direct radio mode; the escape takes it
                    // out, and its 0x0F 0x05 confirmation is given a short while to come back.
                    subDevice.ParentDevice.CommService.ExitDirectRadioMode();
                    Thread.Sleep(EscapeWait);
                }
            }

            if (timeOfDayMode != null)
            {
                foreach (var subDevice in identified.SelectMany(d => d.SubDevices).ToList())
                {
                    ((SerialCommService)subDevice.CommService).ChangeTimeOfDay(timeOfDayMode != "off", timeOfDayMode == "leader", subDevice.MacAddress);
                    Thread.Sleep(TimeOfDayWait);
                }
            }

            // Distinct shuts a service down once even if more than one device reports it.
            foreach (var service in identified.Select(d => d.CommService).Distinct())
            {
                service.Shutdown();
            }

            // Checked after the shutdown, so services are closed on this path as well.
            if (!identified.Any())
            {
                Console.WriteLine("No device answered.");
                return 1;
            }
            return 0;

            // Starts one upload and waits for its UploadCompleteEvent, or until the device has
            // been quiet for too long.
            void Upload(Action start)
            {
                // The event and stopwatch are shared by every upload, so they are reset before
                // each start, and uploads must not overlap.
                uploadDone.Reset();
                lastActivity.Restart();
                start();
                // Polls every 50 ms. It stops on completion or after ten seconds without a
                // progress event.
                while (!uploadDone.Wait(50) && lastActivity.Elapsed < UploadQuietBound)
                {
                }
                if (!uploadDone.IsSet)
                {
                    Console.WriteLine("Upload did not complete.");
                }
            }
        }
    }
}
