// Part of the stand-ins for FTDI's D2XX driver and the FTDI wrapper library: there is no FTDI
// adapter here, so the adapters come from two settings, environment variables of ';'-separated
// SERIAL=TTY entries. FTDI_COM_DEVICES lists adapters whose virtual COM port is TTY;
// FTDI_DIRECT_DEVICES lists adapters reached only through D2XX, whose TTY stands for the cable.
using System;
using System.Collections.Generic;
using System.IO;

namespace Stubs
{
    internal static class FtdiSettings
    {
        internal const string ComDevicesVariable = "FTDI_COM_DEVICES";
        internal const string DirectDevicesVariable = "FTDI_DIRECT_DEVICES";

        /// <summary>
        /// The serial numbers of every listed adapter, COM port adapters first.
        /// </summary>
        internal static List<string> SerialNumbers()
        {
            var serialNumbers = new List<string>(Read(ComDevicesVariable).Keys);
            serialNumbers.AddRange(Read(DirectDevicesVariable).Keys);
            return serialNumbers;
        }

        /// <summary>
        /// Finds the TTY of a listed adapter that exists now; isComPort tells which setting lists it.
        /// </summary>
        internal static bool TryGetTty(string serialNumber, out string tty, out bool isComPort)
        {
            isComPort = Read(ComDevicesVariable).TryGetValue(serialNumber ?? string.Empty, out tty);
            if (!isComPort && !Read(DirectDevicesVariable).TryGetValue(serialNumber ?? string.Empty, out tty))
            {
                return false;
            }
            return File.Exists(tty);
        }

        private static Dictionary<string, string> Read(string variable)
        {
            var devices = new Dictionary<string, string>();
            var value = Environment.GetEnvironmentVariable(variable) ?? string.Empty;
            foreach (var entry in value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = entry.Split(new[] { '=' }, 2);
                if (parts.Length == 2 && parts[0].Trim().Length > 0)
                {
                    devices[parts[0].Trim()] = parts[1].Trim();
                }
            }
            return devices;
        }
    }
}
