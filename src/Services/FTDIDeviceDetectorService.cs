using FastFtd2xx;
using MultiSportFirmwareReprogrammer.Interfaces;
using System.Collections.Generic;
using System.Linq;

namespace MultiSportFirmwareReprogrammer.Services
{
	/// <summary>
	/// Each device has to be opened to query its COM port, and it is closed again whether or not
	/// the query succeeds.
	/// </summary>
	public class FTDIDeviceDetectorService : IFTDIDeviceDetectorService
	{
		/// <summary>
		/// Gets all devices, and separates between COM port and non COM port based
		/// </summary>
		/// <param name="comPortDevices">The out com port devices.</param>
		/// <param name="directDevices">The out non com port devices.</param>
		public void GetAllDevices(out IEnumerable<string> comPortDevices, out IEnumerable<string> directDevices)
		{
			comPortDevices = new List<string>();
			directDevices = new List<string>();
			var devices = GetAllDevices();
			var ftdi = new FTDI();

			foreach (var devInfo in devices)
			{
				// Devices that cannot be opened, for example because they are already in use, are
				// left out of both lists.
				if (ftdi.OpenBySerialNumber(devInfo.SerialNumber) != FTDI.FT_STATUS.FT_OK)
				{
					continue;
				}

				try
				{
					string comPort;
					// A device with no COM port, or whose query fails, is listed by its serial
					// number so it can be reached directly.
					if (ftdi.GetCOMPort(out comPort) != FTDI.FT_STATUS.FT_OK || comPort == string.Empty)
					{
						((List<string>)directDevices).Add(devInfo.SerialNumber);
					}
					else
					{
						((List<string>)comPortDevices).Add(comPort);
					}
				}
				catch
				{
				}
				finally
				{
					ftdi.Close();
				}
			}
		}

		private static IEnumerable<FTDI.FT_DEVICE_INFO_NODE> GetAllDevices()
		{
			var numberDevices = (uint)0;
			var deviceInfoList = new List<FTDI.FT_DEVICE_INFO_NODE>();
			var dev = new FTDI();

			//Return if there was an error with the initial call to get the number of devices
			if (dev.GetNumberOfDevices(ref numberDevices) != FTDI.FT_STATUS.FT_OK)
				return deviceInfoList;

			//Return if there are no devices.
			if (numberDevices == 0)
				return deviceInfoList;

			//Allocate storage for device info list
			var devInfo = new FTDI.FT_DEVICE_INFO_NODE[numberDevices];

			//Populate our device list
			if (dev.GetDeviceList(devInfo) == FTDI.FT_STATUS.FT_OK)
			{
				return devInfo.ToList();
			}

			return deviceInfoList;
		}
	}
}
