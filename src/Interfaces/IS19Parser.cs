using System;
using System.Linq;


namespace MultiSportFirmwareReprogrammer.Interfaces
{
	/// <summary>
	/// Interface for working the contents of the S19 format file.
	/// </summary>
	public interface IS19Parser
	{
		/// <summary>
		/// Number of packets parsed from the file. This is the number of packets
		/// that will need to be transmitted to the scoreboard.
		/// </summary>
		int PacketCount { get; }

		/// <summary>
		/// Size of the packets that will be per transmit.
		/// </summary>
		int PacketSize { get; set; }

		/// <summary>
		/// Method for retrieving the data contents of a packet.
		/// </summary>
		/// <param name="index">Index of the packet to get (zero bases).</param>
		/// <returns>Array of bytes containing a sequence of data to transmit.</returns>
		byte[] GetPacket(int index);

		/// <summary>
		/// Obtain an array of random bytes that will not match any of the verification words
		/// that are part of the firmware.
		/// </summary>
		/// <param name="numberOfBytes">Number of random bytes to make.</param>
		/// <returns>Array of random bytes.</returns>
		byte[] GetSafeRandomSequence(int numberOfBytes);
	}
}
