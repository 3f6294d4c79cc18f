/*
 * Declares one call that reports device identifiers through two out sequences: one for COM-port
 * devices and one for direct devices.
 */
namespace MultiSportFirmwareReprogrammer.Interfaces
{
	using System.Collections.Generic;

	public interface IFTDIDeviceDetectorService
	{
		void GetAllDevices(out IEnumerable<string> comPortDevices, out IEnumerable<string> directDevices);
	}
}
