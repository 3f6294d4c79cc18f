/*
 * Loads Motorola S-record firmware text into a 512 KiB memory image and hands it out in fixed-size
 * packets. ParseFile fills the image with a filler byte, then Parse writes each S1, S2 or S3 data
 * record at its address and tracks the highest address written. PacketCount is derived from that
 * address and PacketSize, and changing PacketSize recomputes it. GetSafeRandomSequence returns
 * random bytes that appear nowhere in the image.
 */
using MultiSportFirmwareReprogrammer.Interfaces;
using System;
using System.Globalization;
using System.IO;

namespace MultiSportFirmwareReprogrammer.Services
{
	public class S19Parser : IS19Parser
	{
		private readonly string _fileName;
		private int _endOfData;
		private int _packetSize;
		/// <summary>
		/// 524288 bytes is 512 KiB; any record byte at or above this address makes Parse throw.
		/// </summary>
		private byte[] _data = new byte[524288];

		private S19Parser() { }
		private S19Parser(string fileName, byte fillerByte)
		{
			_fileName = fileName;
			// Setting the property also sets PacketCount; with _endOfData still 0 it becomes 1.
			PacketSize = 128;
			for (int i = 0; i < _data.Length; i++)
			{
				_data[i] = fillerByte;
			}
		}

		public int PacketCount { get; private set; }

		private static int IndexOf(byte[] arrayToSearch, byte[] pattern)
		{
			if (pattern.Length > arrayToSearch.Length)
				return -1;

			for (int i = 0; i <= (arrayToSearch.Length - pattern.Length); i++)
			{
				bool found = true;
				for (int j = 0; j < pattern.Length; j++)
				{
					if (arrayToSearch[i + j] != pattern[j])
					{
						found = false;
						break;
					}
				}
				if (found)
					return i;
			}

			return -1;
		}

		public byte[] GetSafeRandomSequence(int numberOfBytes)
		{
			var retVal = new byte[numberOfBytes];
			var random = new Random();
			for (int i = 0; i < numberOfBytes; i++)
			{
				retVal[i] = (byte)random.Next(0, 255);
			}

			// Redraws the whole sequence until it matches at no position in _data.
			while (IndexOf(_data, retVal) >= 0)
			{
				for (int i = 0; i < numberOfBytes; i++)
				{
					retVal[i] = (byte)random.Next(0, 255);
				}
			}

			return retVal;
		}

		public int PacketSize
		{
			get { return _packetSize; }
			set
			{
				_packetSize = value;
				// Integer division, e.g. highest address 300 with size 128 gives 300/128+1 = 3
				// packets covering addresses 0 to 383.
				PacketCount = (_endOfData / PacketSize) + 1;
			}
		}

		public byte[] GetPacket(int index)
		{
			var retVal = new byte[PacketSize];
			// Packet i covers bytes i*PacketSize up to (i+1)*PacketSize-1; an index past the image
			// end makes Array.Copy throw.
			Array.Copy(_data, index * PacketSize, retVal, 0, PacketSize);
			return retVal;
		}

		public static S19Parser ParseFile(string fileName, byte fillerByte)
		{
			var s19 = new S19Parser(fileName, fillerByte);
			s19.Parse();
			return s19;
		}

		internal void Parse()
		{
			using (var file = File.OpenText(_fileName))
			{
				string line = null;
				while ((line = file.ReadLine()) != null)
				{
					int address;
					string dataString;

					// Only S1, S2 and S3 data records are loaded, with 2-, 3- and 4-byte
					// addresses; all other record types and blank lines are skipped.
					if (line.Length < 2)
						continue;
					switch (line.Substring(0, 2))
					{
						case "S1":
							// After "S1" come two hex characters of byte count, then four of
							// address; data runs up to the final two-character checksum, hence
							// 2+2+4+2 = 10 characters removed.
							address = int.Parse(line.Substring(4, 4), NumberStyles.HexNumber);
							dataString = line.Substring(8, line.Length - 10);
							break;
						case "S2":
							// Same layout with a six-character address, so 12 characters are
							// removed.
							address = int.Parse(line.Substring(4, 6), NumberStyles.HexNumber);
							dataString = line.Substring(10, line.Length - 12);
							break;
						case "S3":
							address = int.Parse(line.Substring(4, 8), NumberStyles.HexNumber);
							dataString = line.Substring(12, line.Length - 14);
							break;
						default:
							continue;
					}

					// Two hex characters make one byte, written at consecutive addresses from the
					// record's address.
					for (var i = 0; i != dataString.Length / 2; i++)
					{
						var value = byte.Parse(dataString.Substring(i * 2, 2), NumberStyles.HexNumber);
						if (address + i < _data.Length)
						{
							_data[address + i] = value;
							// Holds the highest address written, whatever order the records come in.
							_endOfData = Math.Max(_endOfData, address + i);
						}
						else
						{
							throw new Exception(
								string.Format("Address outside valid range. Address: {0:X4}, Value: {1:X2}>",
								              address + i, value));
						}
					}
				}
			}

			// Recomputed here because _endOfData is only known once every record has been read.
			PacketCount = (_endOfData / PacketSize) + 1;
		}
	}
}
