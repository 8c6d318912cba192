namespace Analyze8EX
{
	static class Utilities
	{
		/// <summary>
		/// Reads count bytes little-endian, starting from the last byte. Example: 34 12 00 gives
		/// 0x001234.
		/// </summary>
		public static int GetLEInteger(byte[] data, int offset, int count)
		{
			// Init int at 0 and shift bits over 1 byte for each byte we read
			int value = 0;
			for (int i = count - 1; i >= 0; i--)
			{
				value <<= 8;
				value |= data[offset + i];
			}
			return value;
		}

		/// <summary>
		/// Writes value little-endian into size bytes; unused high bytes stay zero, and a value of
		/// 0 or below gives all zeros.
		/// </summary>
		public static byte[] GetLEArray(int value, int size)
		{
			// Create a new array the size of the integer to return
			byte[] valueData = new byte[size];
			int i = 0;
			while (value > 0)
			{
				// Get the least significant byte
				valueData[i] = (byte)(value & 0xFF);
				// Shift data rightwards by 1 byte
				value >>= 8;
				i++;
			}

			return valueData;
		}

		/// <summary>
		/// Reads count bytes big-endian. Example: 01 02 gives 0x0102; more than 4 bytes shift the
		/// first ones out.
		/// </summary>
		public static int GetBEInteger(byte[] data, int offset, int count)
		{
			// Init int at 0 and shift bits over 1 byte for each byte we read
			int value = 0;
			for (int i = 0; i < count; i++)
			{
				value <<= 8;
				value |= data[offset + i];
			}
			return value;
		}
	}
}
