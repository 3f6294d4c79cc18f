namespace MultiSportFirmwareReprogrammer.Services
{
	internal static class ExtensionMethods
	{
		/// <summary>
		/// Keeps only 7 bits, so the masked output of a byte below 128 stays below 128 and can
		/// never be read as a marker.
		/// </summary>
		public static byte GetLowest7F(this uint x)
		{
			return (byte)(x & 127);
		}

		/// <summary>
		/// Rotates the specified value left by the specified number of bits.
		/// Similar in behavior to the x86 instruction ROL.
		/// </summary>
		/// <returns>The rotated value.</returns>
		/// <param name="x">The value to rotate.</param>
		/// <param name="count">The number of bits to rotate by.
		/// Any value outside the range [0..31] is treated as congruent mod 32.</param>
		/// Source: http://en.wikipedia.org/wiki/Circular_shift
		public static uint RotateLeft(this uint x, int count)
		{
			// A count of 0 gives a shift of 32, which C# masks to 0, so the value comes back
			// unchanged.
			count %= 32; 
			return (x << count) | (x >> (32 - count));
		}

		/// <summary>
		/// Rotates the specified value right by the specified number of bits.
		/// Similar in behavior to the x86 instruction ROR.
		/// </summary>
		/// <returns>The rotated value.</returns>
		/// <param name="x">The value to rotate.</param>
		/// <param name="count">The number of bits to rotate by.
		/// Any value outside the range [0..31] is treated as congruent mod 32.</param>
		/// Source: http://en.wikipedia.org/wiki/Circular_shift
		public static uint RotateRight(this uint x, int count)
		{
			// The count is an int, so a negative count stays negative after the modulo.
			count %= 32;
			return (x >> count) | (x << (32 - count));
		}
	}
}
