using LanviTia.FtdiWrapper;
using MultiSportFirmwareReprogrammer.Helpers;
using MultiSportFirmwareReprogrammer.Models;

namespace MultiSportFirmwareReprogrammer.Interfaces
{
	/// <summary>
	/// Matches the CommType property: Serial pairs with ISerialCommService, D2XX with
	/// ID2XXcommService.
	/// </summary>
	public enum CommType
	{
		Serial = 0,
		D2XX = 1,
	}

	/// <summary>
	/// Interface for doing communications with a scoreboard.
	/// </summary>
	public interface ICommService
	{
		CommType CommType { get; }

		/// <summary>
		///  This the primary function called by the main program. The parser is made for the firmware file and provides
		///  the packetized data for transmittal.
		/// </summary>
		/// <param name="parser"></param>
		void UploadFirmware(IS19Parser parser);
        /// <summary>
        /// Overload that sends the firmware to one connected sub-device.
        /// </summary>
        void UploadFirmware(IS19Parser parser, ConnectedDevice subDevice);

		void RequestProductId();

		void GetSubDevices();

		void Shutdown();

		void EnterDirectRadioMode();

		void ExitDirectRadioMode();
	}

	/// <summary>
	/// Communications type that uses the Serial Port.
	/// </summary>
	public interface ISerialCommService : ICommService
	{
		void SetupSerialPort(string comPort);

		string ComPort { get; }
	}

	/// <summary>
	/// Communications type that uses the D2XX direct method of talking with an FTDI device.
	/// </summary>
	public interface ID2XXcommService : ICommService
	{
		/// <summary>
		/// Identifies the adapter by its FTDI serial number rather than a COM port name.
		/// </summary>
		void SetupFtdiDevice(string serialNumber);

		string SerialNumber { get; }
	}
}
