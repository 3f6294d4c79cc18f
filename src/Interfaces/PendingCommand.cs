namespace MultiSportFirmwareReprogrammer.Interfaces
{
	/// <summary>
	/// Enumeration for the things that could be done/requested. These aren't one off commands; they are things
	/// that could require a series of transactions between ground station and scoreboard.
	/// </summary>
	internal enum PendingCommand
	{
		/// <summary>
		/// None is zero, the default value. The values that follow are implicit, so inserting or
		/// reordering members renumbers them.
		/// </summary>
		None = 0,
		CommandGetIdScbd,
		CommandGetSubDevices,
		CommandWirelessAdapterEnterFirmwareMode,
		CommandWirelessAdapterEnterDirectRadioMode,

		SendTimeOfDayEnable,
		SendTimeOfDayDisable,
		SendTimeOfDayEnableLeader,
	}
}
