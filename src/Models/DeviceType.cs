using System.ComponentModel;

namespace MultiSportFirmwareReprogrammer.Models
{
	/// <summary>
	/// Description attributes hold readable names. The numbers are explicit, so reordering members
	/// does not change them.
	/// </summary>
	public enum DeviceType
	{
		[DescriptionAttribute("None")]
		None = 0,

		[DescriptionAttribute("Wireless Adapter")]
		Wa2 = 1,

		[DescriptionAttribute("Table Top")]
		TableTop = 2,

		[DescriptionAttribute("5640 Scoreboard")]
		Scoreboard5640 = 3,

		[DescriptionAttribute("5641 Deck Clock")]
		DeckClock5641 = 4,

		[DescriptionAttribute("5641 Pace Clock")]
		PaceClock5641 = 5,

		[DescriptionAttribute("5640 Swim Scoreboard")]
		SwimScoreboard5640 = 6,

		[DescriptionAttribute("Gen7 Timer TC")]
		Gen7TimerTC = 7,

		[DescriptionAttribute("Gen7 Timer SBC")]
		Gen7TimerSBC = 8,

		/// <summary>
		/// The Gen7 timer's board behind a D2XX port other than the timing controller's: the same
		/// board as Gen7TimerSBC, so a "7timerscbd" package matches it.
		/// </summary>
		[DescriptionAttribute("Gen7 Timer Port")]
		Gen7TimerPort = Gen7TimerSBC,
	}
}
