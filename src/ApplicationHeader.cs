/*
 * Reads one grouped Field at the given offset and splits that field's data into the sub-fields
 * that follow one another inside it. The constructor throws if the first field is not grouped.
 */
using System.Collections.Generic;

namespace Analyze8EX
{
	class ApplicationHeader
	{
		Field _initial;

		public ApplicationHeader(byte[] data, int offset)
		{
			this._initial = new Field(data, offset);
			if (!this._initial.IsGroupedField)
			{
				throw new System.IO.InvalidDataException("Invalid initial field: " + this._initial.FieldId.ToString("X04"));
			}

			this.SubFields = new List<Field>();
			int subFieldOffset = 0;
			// Each sub-field starts right after the previous one's header and data. A sub-field
			// whose declared length runs past the group's data makes the Field constructor throw.
			while (subFieldOffset < this._initial.Data.Length)
			{
				var subField = new Field(this._initial.Data, subFieldOffset);
				this.SubFields.Add(subField);
				subFieldOffset += subField.FieldHeaderLength + subField.Data.Length;
			}
		}

		/// <summary>
		/// Counts only the group's data bytes, not the group's own header bytes.
		/// </summary>
		public int ApplicationSize
		{
			get
			{
				return this._initial.Data.Length;
			}
		}

		public List<Field> SubFields { get; internal set; }

		/// <summary>
		/// Get the raw data of this application header, including subfields
		/// </summary>
		public byte[] RawData
		{
			get
			{
				return this._initial.RawData;
			}
		}
	}
}
