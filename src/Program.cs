using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Analyze8EX
{
	/// <summary>
	/// Byte values read at offset 49. Any other byte is reported as Unknown, and only OS and
	/// FlashApp are parsed further.
	/// </summary>
	public enum VariableType : byte
	{
		Unknown = 0x00,

		OS = 0x23,
		FlashApp = 0x24
	}

	/// <summary>
	/// Unknown is 0xFF, distinct from every listed value. A read byte of 0xFF also maps to Unknown.
	/// </summary>
	public enum HardwareVersion : byte
	{
		Unknown = 0xFF,

		TI83Plus = 0x00,
		TI83PlusSE = 0x01,
		TI84Plus = 0x02,
		TI84PlusSE = 0x03,
		TI84PCSE = 0x05,
		TI8384PCE = 0x07,
	}

	class Program
	{
		/// <summary>
		/// Set in Main from the absence of -ns and read by each save step below.
		/// </summary>
		private static bool _saveDataToFiles;

		static void Main(string[] args)
		{
			// The first argument is always taken as the file path, while options are matched
			// anywhere in args.
			if (args.Length < 1 || string.IsNullOrEmpty(args[0]))
			{
				_ShowHelp("Invalid arguments");
				return;
			}

			try
			{
				bool saveCandidateCalls = args.Contains("-sc");

				int baseAddress = 0x00000000;

				_saveDataToFiles = !args.Contains("-ns");
				// Only the first base= argument counts, and it is parsed as a decimal int. A
				// failed parse leaves baseAddress at 0, because TryParse writes 0 on failure.
				var baseArguments = args.Where(a => a.StartsWith("base="));
				if (baseArguments.Any())
					int.TryParse(baseArguments.First().Substring("base=".Length), out baseAddress);

				_WriteLine(string.Format("Reading file '{0}'...", args[0]), ConsoleColor.Yellow);
				// The whole file is loaded into one buffer sized from the stream length.
				var stream = new FileStream(args[0], FileMode.Open);
				var rawdata = new byte[stream.Length];
				stream.Read(rawdata, 0, rawdata.Length);
				stream.Close();
				_WriteLine("File successfully read.", ConsoleColor.Yellow);

				// Output names drop the input's directory and extension, so section files land in
				// the current working directory. For example, dir/sample.bin gives sample_all.img.
				string outputPath = Path.GetFileNameWithoutExtension(args[0]);
				string newPath = outputPath;

				// Flash file header

				_WriteLine("Verifying flash header...");
				// Validate header
				string header = System.Text.Encoding.ASCII.GetString(rawdata, 0, 8);
				if (header != "**TIFL**")
				{
					throw new InvalidDataException("Invalid flash header: " + header);
				}

				// Interpret user-visible data

				string variableName = System.Text.Encoding.ASCII.GetString(rawdata, 17, rawdata[16]).Trim('\0');
				// The name above takes its length from the byte at offset 16 and starts at offset
				// 17, with NUL padding trimmed.
				_WriteLine("* Variable name: " + variableName, ConsoleColor.Green);

				byte variableTypeId = rawdata[49];
				// IsDefined is given a byte matching the enum's byte type. For example, 0x24
				// becomes FlashApp and 0x05 becomes Unknown.
				var variableType = Enum.IsDefined(typeof(VariableType), variableTypeId) ? (VariableType)variableTypeId : VariableType.Unknown;
				_WriteLine(string.Format("* Variable type: {0} ({1})", variableType, variableTypeId.ToString("X02")), ConsoleColor.Green);

				// This size is only printed; the parsing below relies on the field lengths
				// instead.
				int variableSize = Utilities.GetLEInteger(rawdata, 74, 4);
				_WriteLine(string.Format("* Variable size: {0} bytes", variableSize), ConsoleColor.Green);

				// Check variable type and parse it if necessary

				if (variableType == VariableType.FlashApp || variableType == VariableType.OS)
				{
					_WriteLine("Interpreting variable header+data...");

					_WriteLine("Intrpreting variable header...");
					// Offset 78 is right after the four size bytes at 74. A non-grouped first
					// field throws here and ends in the catch below.
					var appHeader = new ApplicationHeader(rawdata, 78);
					_WriteLine(string.Format("* Variable size: {0} bytes", appHeader.ApplicationSize), ConsoleColor.Green);

					if (_saveDataToFiles)
					{
						newPath = outputPath + "_all.img";
						_WriteLine(string.Format("Saving variable header+data to {0}...", newPath), ConsoleColor.Yellow);
						// The image includes the grouped field's own header bytes as well as every
						// sub-field.
						File.WriteAllBytes(newPath, appHeader.RawData);
					}

					// Sub-fields are handled in file order, and each id pair is treated alike.
					foreach (var subfield in appHeader.SubFields)
					{
						switch (subfield.FieldId)
						{
							case 0x8010:
							case 0x8110:
								// Key ID
								int keyId = (subfield.Data[0] << 8) | subfield.Data[1];
								// Read big-endian from the first two data bytes; shorter data
								// throws and stops handling of the remaining sub-fields.
								_WriteLine("* Field: Key ID: " + keyId.ToString("X04"), ConsoleColor.Green);
								break;
							case 0x8020:
							case 0x8120:
								// Application version (FlashApp) or OS version
								string version = System.Text.Encoding.ASCII.GetString(subfield.Data);
								// Any control byte (below 0x20) makes the version
								// print as hex pairs instead of text.
								if (subfield.Data.Where(t => t < 0x20).Any())
									version = BitConverter.ToString(subfield.Data);
								_WriteLine("* Field: Version: " + version, ConsoleColor.Green);
								break;
							case 0x8030:
							// The build below is read little-endian across all data bytes; for
							// example, 05 01 gives 261.
							case 0x8130:
								// Application build level
								_WriteLine("* Field: Build: " + Utilities.GetLEInteger(subfield.Data, 0, subfield.Data.Length), ConsoleColor.Green);
								break;
							case 0x8040:
							case 0x8140:
								// On-calculator application name
								_WriteLine("* Field: On-calculator Name: " + System.Text.Encoding.ASCII.GetString(subfield.Data), ConsoleColor.Green);
								break;
							case 0x80A0:
							case 0x81A0:
								// Minimum hardware version
								byte hardwareVersion = subfield.Data.FirstOrDefault();
								// FirstOrDefault gives 0 for empty data, which then matches the
								// 0x00 member rather than Unknown.
								var hardwareVersionEnum = Enum.IsDefined(typeof(HardwareVersion), hardwareVersion) ? (HardwareVersion)hardwareVersion : HardwareVersion.Unknown;
								_WriteLine(string.Format("* Field: Minimum Hardware Version: {0} ({1})", hardwareVersionEnum, hardwareVersion), ConsoleColor.Green);
								break;
							case 0x80C0:
							// The first data byte is shown as the mask and the second as the
							// required value.
							case 0x81C0:
								// Fuse compatibility
								_WriteLine(string.Format("* Field: Fuse Compatibility: Mask: {0}, Required: {1}", subfield.Data[0].ToString("X02"), subfield.Data[1].ToString("X02")), ConsoleColor.Green);
								break;
							case 0x0320:
								// Date stamp
								int dateSeconds = Utilities.GetBEInteger(subfield.Data, 2, subfield.Data.Length - 2);
								// The seconds count skips the first two data bytes and reads the
								// rest big-endian. For example, trailing bytes 00 00 00 3C add 60
								// seconds to the base date.
								var dateStamp = new DateTime(1997, 1, 1).AddSeconds(dateSeconds);
								_WriteLine("* Field: Date Stamp: " + dateStamp, ConsoleColor.Green);
								break;
							case 0x8070:
							case 0x8170:
								// FlashApp or OS payload
								_WriteLine("Interpreting variable data...");

								var payload = subfield.Data;
								if (_saveDataToFiles)
								{
									newPath = outputPath + "_data.img";
									_WriteLine(string.Format("Saving variable data to {0}...", newPath), ConsoleColor.Yellow);
									File.WriteAllBytes(newPath, payload);
								}

								// Determine application type
								var appType = System.Text.Encoding.ASCII.GetString(payload, 0x00, 3);

								// A payload shorter than three bytes throws above. A payload
								// without the signature is still saved when saving is on, but is
								// not parsed further.
								if (appType == "eZ8")
								{
									// 8E FlashApp
									_WriteLine("* Extended (eZ8) Header:", ConsoleColor.Green);

									var appName = System.Text.Encoding.ASCII.GetString(payload, 0x03, 8).Trim('\0');
									// The name is the eight bytes at 0x03, with NUL padding
									// trimmed.
									_WriteLine("** Name: " + appName);

									// Header offsets are three-byte little-endian values. This one
									// also marks where the relocation table ends.
									int appCodeDataOffset = Utilities.GetLEInteger(payload, 0x12, 3);
									_WriteLine("** Code+Data Offset: " + appCodeDataOffset.ToString("X06"), ConsoleColor.Green);

									int appCodeDataLength = Utilities.GetLEInteger(payload, 0x15, 4);
									_WriteLine("** Code+Data Size: " + appCodeDataLength.ToString("X08"), ConsoleColor.Green);

									// Runs from the offset to the end of the payload; the size
									// read above is only printed and does not cut it.
									var appCodeData = payload.Skip(appCodeDataOffset).ToArray();
									if (_saveDataToFiles)
									{
										newPath = outputPath + "_codeData.img";
										_WriteLine(string.Format("Saving FlashApp code+data to {0}...", newPath), ConsoleColor.Yellow);
										File.WriteAllBytes(newPath, appCodeData);
									}

									int appCodeOffset = Utilities.GetLEInteger(payload, 0x1B, 3);
									_WriteLine("** Code Offset: " + appCodeOffset.ToString("X06"), ConsoleColor.Green);

									// Copyright offset
									int appCopyrightOffset = Utilities.GetLEInteger(payload, 0x24, 3);
									_WriteLine("** Copyright Offset: " + appCopyrightOffset.ToString("X06"));
									var appCopyrightData = payload.Skip(appCopyrightOffset).ToArray();
									var appCopyright = System.Text.Encoding.ASCII.GetString(payload, appCopyrightOffset, Array.IndexOf(appCopyrightData, (byte)0x00));
									appCopyright = appCopyright.Substring(0, Math.Min(appCopyright.Length, 256));
									_WriteLine("** Copyright (max 256 chars displayed):\n\t" + appCopyright, ConsoleColor.Green);

									// Unknown offset
									int appUnknownOffset = Utilities.GetLEInteger(payload, 0x27, 3);
									_WriteLine("** Unknown Offset: " + appUnknownOffset.ToString("X06"), ConsoleColor.Green);

									_WriteLine("Parsing relocation table...");

									// Keys are offsets into appCodeData, not into the payload. A
									// repeated offset makes Add throw, which is caught by the
									// outer handler.
									var relocationTable = new System.Collections.Generic.Dictionary<int, int>();
									// The relocation table fills the space from 0x2A up to the
									// code+data offset, six bytes per entry. Example: appCodeDataOffset 0x3C
									// gives (0x3C-0x2A)/6 = 3 entries.
									for (int i = 0; i < (appCodeDataOffset - 0x002A) / 6; i++)
									{
										// Each entry holds its offset in bytes 0-2 and its value
										// in bytes 3-5, both little-endian.
										int relocationOffset = Utilities.GetLEInteger(payload, 0x2A + (i * 6) + 0, 3);
										int relocationData = Utilities.GetLEInteger(payload, 0x2A + (i * 6) + 3, 3);
										relocationTable.Add(relocationOffset, relocationData);
									}
									_WriteLine("** Relocation table entries: " + relocationTable.Count, ConsoleColor.Green);

									if (_saveDataToFiles)
									{
										newPath = outputPath + "_reltbl.img";
										_WriteLine(string.Format("Saving relocation area to {0}...", newPath), ConsoleColor.Yellow);
										// Writes only whole entries: the count times 6 bytes,
										// starting at 0x2A.
										File.WriteAllBytes(newPath, payload.Skip(0x2A).Take(relocationTable.Count * 6).ToArray());
									}

									// Perform relocations
									_WriteLine(string.Format("Performing relocation replacements with base address {0}...", baseAddress.ToString("X08")));
									// Each entry writes base address plus its value, 3 bytes
									// little-endian, at its offset inside appCodeData.
									foreach (var relocation in relocationTable)
									{
										// GetLEArray emits the low byte first. For example,
										// base=65536 (0x10000) plus value 0x0234 gives 34 02 01 at
										// the entry's offset.
										var relocationBytes = Utilities.GetLEArray(baseAddress + relocation.Value, 3);
										for (int i = 0; i < relocationBytes.Length; i++)
											appCodeData[relocation.Key + i] = relocationBytes[i];
									}

									// _codeData.img was written before the relocation loop, so it
									// keeps the unrelocated bytes for comparison with this file.
									if (_saveDataToFiles)
									{
										newPath = outputPath + "_codeDataRelocated.img";
										_WriteLine(string.Format("Saving relocated FlashApp code+data to {0}...", newPath), ConsoleColor.Yellow);
										File.WriteAllBytes(newPath, appCodeData);
									}

									// Candidate ADL-mode calls
									if (saveCandidateCalls)
									{
										// The scan runs on the relocated bytes, so the listed
										// targets already include the base address.
										newPath = outputPath + "_calls.txt";
										_WriteLine(string.Format("Saving calls to {0}...", newPath), ConsoleColor.Yellow);
										File.Delete(newPath);

										// CD XX XX XX
										for (int i = 0; i < appCodeData.Length - 3; i++)
											if (appCodeData[i + 0] == 0xCD)
											{
												// The operand bytes after 0xCD are little-endian, so
												// they are emitted in reverse; CD 34 12 00 gives
												// 001234. Every 0xCD byte is listed, including ones
												// inside data, and the last three positions are not
												// scanned.
												string callString = appCodeData[i + 3].ToString("X02");
												callString += appCodeData[i + 2].ToString("X02");
												callString += appCodeData[i + 1].ToString("X02");
												// The file was deleted above, so it holds this run's calls only.
												File.AppendAllLines(newPath, new string[] { callString });
											}
									}
								}

								break;
							case 0x0000:
								// Filler data
								_WriteLine(string.Format("* Field: Filler ({0} bytes)", subfield.Data.Length), ConsoleColor.Green);
								break;

							default:
								_WriteLine(string.Format("* Unknown field '{0}', data '{1}'", subfield.FieldId.ToString("X04"), BitConverter.ToString(subfield.Data)), ConsoleColor.Green);
								break;
						}
					}
				}

				_WriteLine("Done.", ConsoleColor.Yellow);
			}
			catch (Exception ex)
			{
				// Any exception prints the help followed by the full exception text in red.
				_ShowHelp(ex.ToString());
				return;
			}
		}

		/// <summary>
		/// Show an empty line
		/// </summary>
		static void _WriteLine()
		{
			_WriteLine(null);
		}

		/// <summary>
		/// Show a line with default color
		/// </summary>
		/// <param name="line">The line to write</param>
		static void _WriteLine(string line)
		{
			_WriteLine(line, null);
		}

		/// <summary>
		/// Show a line with a specified color
		/// </summary>
		/// <param name="line">The line to write</param>
		/// <param name="color">The line's color</param>
		static void _WriteLine(string line, ConsoleColor? color)
		{
			// A null color keeps the current color. ResetColor afterwards stops a color carrying
			// over to later lines.
			if (color != null)
				Console.ForegroundColor = (ConsoleColor)color;

			if (line != null)
				Console.WriteLine(line);
			else
				Console.WriteLine();

			Console.ResetColor();
		}

		/// <summary>
		/// Show help but don't specify an error
		/// </summary>
		static void _ShowHelp()
		{
			// An empty message skips the error section below.
			_ShowHelp(string.Empty);
		}

		/// <summary>
		/// Show help and an optional error message
		/// </summary>
		/// <param name="errorMessage">The error message to show. Optional.</param>
		static void _ShowHelp(string errorMessage)
		{
			// The name and version shown come from the running assembly.
			var assemblyName = Assembly.GetExecutingAssembly().GetName();
			_WriteLine(string.Format("{0} v{1}", assemblyName.Name, assemblyName.Version.ToString()), ConsoleColor.Yellow);
			_WriteLine();
			_WriteLine(string.Format("Usage: {0} [8E* file name] [optional arguments]", assemblyName.Name), ConsoleColor.Yellow);
			_WriteLine("\t-ns\tDo not save sections as separate files", ConsoleColor.Yellow);
			_WriteLine("\t-sc\tSave candidate ADL mode calls to text file", ConsoleColor.Yellow);

			if (!string.IsNullOrEmpty(errorMessage))
			{
				_WriteLine();
				_WriteLine("ERROR: " + errorMessage, ConsoleColor.Red);
			}
		}
	}
}
