/*
 * Decodes one record whose first two bytes, read big-endian, hold an id in the upper 12 bits and a
 * length code in the low 4 bits. The record's data and its full header+data bytes are copied into
 * new arrays.
 */
using System;

namespace Analyze8EX
{
    class Field
    {
		public Field(byte[] rawData, int offset)
		{
			int raw = (rawData[offset] << 8) | rawData[offset + 1];
			this.FieldId = raw & 0xFFF0;
			this.FieldHeaderLength = 2;

			int dataOffset = offset + this.FieldHeaderLength;
			int length = raw & 0x000F;

			// Codes 0 to 12 are the length itself; codes 13, 14 and 15 read 1, 2 or 4 big-endian
			// length bytes. Example: raw 0x800E gives id 0x8000 and code 14; following bytes 01 00
			// give length 256 and a header length of 4.
			switch (length)
			{
				case 13:
					length = rawData[dataOffset];
					dataOffset += 1;
					this.FieldHeaderLength += 1;
					break;

				case 14:
					length = Utilities.GetBEInteger(rawData, dataOffset, 2);
					dataOffset += 2;
					this.FieldHeaderLength += 2;
					break;

				case 15:
					length = Utilities.GetBEInteger(rawData, dataOffset, 4);
					dataOffset += 4;
					this.FieldHeaderLength += 4;
					break;
			}

			this.Data = new byte[length];
			Array.Copy(rawData, dataOffset, this.Data, 0, this.Data.Length);

			this.RawData = new byte[this.FieldHeaderLength + length];
			Array.Copy(rawData, offset, this.RawData, 0, this.RawData.Length);
		}

		public int FieldId { get; set; }
		public byte[] RawData { get; set; }
		public byte[] Data { get; set; }

		public int FieldHeaderLength { get; set; }
		public bool IsGroupedField
		{
			get
			{
				switch (this.FieldId)
				{
					case 0x8000:
					case 0x8100:
						return true;
					default:
						return false;
				}
			}
		}
    }
}
