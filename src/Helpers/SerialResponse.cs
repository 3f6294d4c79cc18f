using System.Linq;

namespace MultiSportFirmwareReprogrammer.Helpers
{
	/// <summary>
	/// Enumeration for the different responses that a ground station can receive from a scoreboard
	/// </summary>
	public enum ReceivedMessageStatus
	{
		None = 0,
		Good = 1,
		BadChecksum = 2,
		BadDestination = 3,
		Timeout = 4,
	};

	/// <summary>
	/// Kind of message received from a device. UnknownOrInvalid is 0, the enum's default value.
	/// </summary>
	public enum ResponseType
	{
		UnknownOrInvalid = 0,
		PacketRequest = 1,
		UpdateFinishedNotification = 2,
		FirmwareVersion = 3,
		AdcMeasurementSetResponse = 4,
		UpdateStateResponse = 5,
		GetModeAndStateResponse = 6,
		BadModeOrState = 7,
		FirmwareUpdateStateResponse = 8,
	};
}
