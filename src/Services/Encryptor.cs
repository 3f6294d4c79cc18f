using System.Globalization;

namespace MultiSportFirmwareReprogrammer.Services
{
	/// <summary>
	/// Encrypts / Decrypts bytes for the flash process
	///   The encryption mechanism uses a byte as a signal flag.
	///   If a byte is more than 127, it selects the key used for the bytes which come after it
	///   The first following byte is the sequence length, which shifts the key for each further byte
	///   This is continued until a byte comes in above 127 which resets the process
	/// </summary>
	internal static class Encryptor
	{
		/// <summary>
		/// MapByte and UnmapByte each keep their own state (A and B), so mapping and unmapping can
		/// run side by side without disturbing each other.
		/// </summary>
		private static bool _isOddA;
		private static bool _isOddB;
		// Sequence length
		private static uint _mapLengthA;
		private static uint _mapLengthB;
		private static uint _mapperA;
		private static uint _mapperB;
		private static int _mappingCountA;
		private static int _mappingCountB;
		private const string DigitMapping1 = "178C9A44414B16BC351AE48C30EA2D3839F009BCBC7F3AE4DECACED82AA0D794";
		private const string DigitMapping2 = "F37C65B454BD061AC3E2161EEBB26E8EEC95883E5CAB118EF3D7D3ACC6DA3754";
		private const string DigitMapping3 = "FB0805F6E18DC550B61F577EC4FAEF9C9395C310EF23508067C46C28843F4A36";
		private const string DigitMapping4 = "7A02E6B088BA6B4EA63D2E4463E1780A574169B4D0258F42023E04D0D0D19CF6";
		private static readonly uint[] _mappings;

		/// <summary>
		/// Builds the 32-entry key table once; each 8-hex-digit group parses to one uint, so the
		/// first 128 characters fill the odd slots and the next 128 the even slots.
		/// </summary>
		static Encryptor()
		{
			// Create the arrays
			_mappings = new uint[32];

			// Assemble the data (in reverse)
			var data = DigitMapping2 + DigitMapping1;
			data += DigitMapping4;
			data += DigitMapping3;

			// Load the data into the arrays
			for (var i = 0; i < 16; i++)
			{
				var newByt = uint.Parse(data.Substring((i * 8), 8), NumberStyles.HexNumber);
				_mappings[i * 2 + 1] = newByt;
			}
			for (var i = 0; i < 16; i++)
			{
				var newByt = uint.Parse(data.Substring(128 + (i * 8), 8), NumberStyles.HexNumber);
				_mappings[i * 2] = newByt;
			}
		}

		internal static byte MapByte(byte src)
		{
			byte b;

			if (src > 127)	// Must be a mapping
			{
				_mappingCountA = 0;
				b = src;
				// Only the low 5 bits choose the key, so any byte above 127 selects one of the 32
				// table entries.
				_mapperA = _mappings[src & 31];
				_isOddA = (src % 2 == 1);   // Must be odd or even because 0 is a valid byte, can't just use > 0
			}
			else
			{
				// The first byte after a marker is the sequence length; it is masked with the
				// key's low 7 bits and also sets the rotation step for the rest of the run.
				if (_mappingCountA == 0)
				{
					_mapLengthA = src;
					b = (byte)(src ^ (_mapperA & 127));
				}
				else
				{
					byte currMapSubst;
					if (_isOddA) // odd
					{
						// Rotation grows with position: with length 5, the third data byte (count
						// 2) rotates the key by 10 bits.
						currMapSubst = _mapperA.RotateRight((int)(_mapLengthA * _mappingCountA)).GetLowest7F();
					}
					else  // Even
					{
						currMapSubst = _mapperA.RotateLeft((int)(_mapLengthA * _mappingCountA)).GetLowest7F();
					}

					b = (byte)(src ^ currMapSubst);
				}
				_mappingCountA++;
			}

			return b;
		}

		/// <summary>
		/// Must see the same byte stream, in order, as MapByte did, since the state carries over
		/// from one byte to the next.
		/// </summary>
		internal static byte UnmapByte(byte src)
		{
			byte b;

			if (src > 127)	// Must be a mapping
			{
				_mappingCountB = 0;
				b = src;
				_mapperB = _mappings[src & 31];
				_isOddB = (src % 2 == 1);   // Must be odd or even because 0 is a valid byte, can't just use > 0
			}
			else
			{
				if (_mappingCountB == 0)
				{
					// Unlike MapByte, the length is taken after unmasking, so both sides rotate by
					// the same plain length.
					_mapLengthB = (src ^ (_mapperB & 127));
					b = (byte)_mapLengthB;
				}
				else
				{
					byte currMapSubst;
					if (_isOddB) // odd
					{
						currMapSubst = _mapperB.RotateRight((int)(_mapLengthB * _mappingCountB)).GetLowest7F();
					}
					else  // Even
					{
						currMapSubst = _mapperB.RotateLeft((int)(_mapLengthB * _mappingCountB)).GetLowest7F();
					}

					b = (byte)(src ^ currMapSubst);
				}
				_mappingCountB++;
			}

			return b;
		}
	}
}
