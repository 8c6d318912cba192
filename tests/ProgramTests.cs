/*
 * Tests the analyser end to end by calling the program's entry point with arguments, capturing
 * what it prints, and checking both the printed lines and the image files it writes. Each test
 * runs in its own temporary folder, set as the current folder in the constructor and deleted in
 * Dispose. Field, Bytes and FlashFile assemble the input files in memory. The shared payload and
 * application header are built once and reused by several tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Analyze8EX.Tests
{
	/// <summary>
	/// Runs the program through its entry point. Console output and the current folder are
	/// process-wide, so every test stays in this one class, which xunit does not run in parallel.
	/// </summary>
	public class ProgramTests : IDisposable
	{
		readonly string _previousFolder = Directory.GetCurrentDirectory();
		/// <summary>
		/// xunit creates a new instance for each test, so every test gets a fresh empty folder and
		/// sees only the files it writes itself.
		/// </summary>
		readonly string _folder = Directory.CreateTempSubdirectory().FullName;

		public ProgramTests()
		{
			Directory.SetCurrentDirectory(this._folder);
		}

		public void Dispose()
		{
			Directory.SetCurrentDirectory(this._previousFolder);
			// Recursive delete also removes the .img and .txt files the program writes beside the
			// input.
			Directory.Delete(this._folder, true);
		}

		static string Run(params string[] args)
		{
			var previousOut = Console.Out;
			var output = new StringWriter();
			Console.SetOut(output);
			try
			{
				// typeof(Field) refers to a type, not to the helper method of the same name below,
				// so it reaches the program's assembly. The args array is wrapped as the single
				// argument that Main expects.
				typeof(Field).Assembly.EntryPoint.Invoke(null, new object[] { args });
			}
			finally
			{
				// Restored in finally, so a failing run cannot leave later tests writing into this
				// StringWriter.
				Console.SetOut(previousOut);
			}
			return output.ToString();
		}

		/// <summary>
		/// A field with its length inline (0-12) or as a 2-byte big-endian length (code 14)
		/// </summary>
		static byte[] Field(int id, params byte[] data)
		{
			// Example: Field(0x8010, 0x01, 0x04) gives 80 12 01 04, with length 2 ORed into the
			// low nibble. Payload is longer than 12 bytes, so Field(0x8070, Payload) gives 80 7E,
			// then the length as two bytes. The id's low nibble must be zero, or the OR corrupts
			// it.
			var header = data.Length <= 12
				? new[] { (byte)(id >> 8), (byte)(id | data.Length) }
				: new[] { (byte)(id >> 8), (byte)(id | 14), (byte)(data.Length >> 8), (byte)data.Length };
			return header.Concat(data).ToArray();
		}

		static byte[] Bytes(params object[] parts)
		{
			// Any part that is not a byte[] must be a string, which is encoded as ASCII; anything
			// else fails the cast.
			return parts.SelectMany(p => p as byte[] ?? Encoding.ASCII.GetBytes((string)p)).ToArray();
		}

		/// <summary>
		/// Writes a flash file: the 78-byte header (signature, name, type, data size), then the data
		/// </summary>
		static string FlashFile(string fileName, byte type, byte[] data)
		{
			var header = new byte[78];
			Encoding.ASCII.GetBytes("**TIFL**").CopyTo(header, 0);
			// The value 4 equals the length of the name "DEMO" written just after it.
			header[16] = 4;
			Encoding.ASCII.GetBytes("DEMO").CopyTo(header, 17);
			header[49] = type;
			// The data size is the int's bytes in machine order.
			BitConverter.GetBytes(data.Length).CopyTo(header, 74);
			File.WriteAllBytes(fileName, header.Concat(data).ToArray());
			return fileName;
		}

		// Code+data at payload offset 0x36: two calls whose targets the relocation table fills
		// in, a return, then the copyright text.
		static readonly byte[] CodeData = Bytes(new byte[] { 0xCD, 0, 0, 0, 0xCD, 0, 0, 0, 0xC9 }, "(C) Me\0");

		static readonly byte[] Payload = Bytes(
			"eZ8", "DEMOAPP\0", new byte[7],
			new byte[] { 0x36, 0, 0 }, BitConverter.GetBytes(CodeData.Length), new byte[2],
			new byte[] { 0x36, 0, 0 }, new byte[6],
			new byte[] { 0x3F, 0, 0 }, new byte[] { 0x10, 0x20, 0 },
			new byte[] { 1, 0, 0, 0x77, 0x07, 0 }, new byte[] { 5, 0, 0, 0x10, 0, 0 },
			CodeData);

		/// <summary>
		/// Build bytes 02 01 print as 258 (0x0102). The 0x0000 field with three zero bytes prints
		/// as Filler. 0x8050 has no known name, and the payload field needs the two-byte length
		/// form.
		/// </summary>
		static readonly byte[] AppHeader = Field(0x8000, Bytes(
			Field(0x8010, 0x01, 0x04),
			Field(0x8020, 0x01, 0x00),
			Field(0x8030, 0x02, 0x01),
			Field(0x8040, Encoding.ASCII.GetBytes("DEMO")),
			Field(0x80A0, 0x07),
			Field(0x80C0, 0x0F, 0x03),
			Field(0x0320, 0x09, 0x04, 0x00, 0x00, 0x0E, 0x10),
			Field(0x0000, 0, 0, 0),
			Field(0x8050, 0xAB),
			Field(0x8070, Payload)));

		[Fact]
		public void NoArgumentShowsUsageWithError()
		{
			string output = Run();

			Assert.Contains("Usage: Analyze8EX [8E* file name]", output);
			Assert.Contains("ERROR: Invalid arguments", output);
		}

		[Fact]
		public void FlashAppIsAnalysedRelocatedAndSaved()
		{
			// base=1024 is 0x400, the address printed as 00000400 and added during relocation.
			string output = Run(FlashFile("demo.8ek", 0x24, AppHeader), "base=1024");

			string[] expected =
			{
				"* Variable name: DEMO",
				"* Variable type: FlashApp (24)",
				"* Variable size: " + AppHeader.Length + " bytes",
				"* Field: Key ID: 0104",
				"* Field: Version: 01-00",
				"* Field: Build: 258",
				"* Field: On-calculator Name: DEMO",
				"* Field: Minimum Hardware Version: TI8384PCE (7)",
				"* Field: Fuse Compatibility: Mask: 0F, Required: 03",
				"* Field: Date Stamp: " + new DateTime(1997, 1, 1, 1, 0, 0),
				"* Field: Filler (3 bytes)",
				"* Unknown field '8050', data 'AB'",
				"** Name: DEMOAPP",
				"** Code+Data Offset: 000036",
				"** Code+Data Size: 00000010",
				"** Code Offset: 000036",
				"** Copyright Offset: 00003F",
				"** Copyright (max 256 chars displayed):\n\t(C) Me",
				"** Unknown Offset: 002010",
				"** Relocation table entries: 2",
				"base address 00000400",
				"Done.",
			};
			// Contains checks substrings only, so the order of the lines is not verified.
			foreach (var line in expected)
				Assert.Contains(line, output);
			Assert.DoesNotContain("ERROR", output);

			Assert.Equal(AppHeader, File.ReadAllBytes("demo_all.img"));
			Assert.Equal(Payload, File.ReadAllBytes("demo_data.img"));
			Assert.Equal(CodeData, File.ReadAllBytes("demo_codeData.img"));
			// The relocation table is the 12 bytes at payload offset 0x2A.
			Assert.Equal(Payload.Skip(0x2A).Take(12), File.ReadAllBytes("demo_reltbl.img"));
			// Each relocated value is the base address (0x400) plus the table's value
			var relocated = File.ReadAllBytes("demo_codeDataRelocated.img");
			// Entry one patches offset 1 with 0x000777 + 0x400 = 0x000B77. Entry two patches
			// offset 5 with 0x10 + 0x400 = 0x000410.
			Assert.Equal(new byte[] { 0xCD, 0x77, 0x0B, 0x00, 0xCD, 0x10, 0x04, 0x00, 0xC9 }, relocated.Take(9));
			Assert.Equal(CodeData.Skip(9), relocated.Skip(9));
		}

		[Fact]
		public void NoSaveWritesNoFile()
		{
			string output = Run(FlashFile("demo.8ek", 0x24, AppHeader), "-ns");

			Assert.Contains("** Relocation table entries: 2", output);
			// With -ns the input file is the only file left in the folder.
			Assert.Equal(new[] { "demo.8ek" }, Directory.GetFiles(".").Select(Path.GetFileName));
		}

		[Fact]
		public void CandidateCallsListEachTargetOnceAfterTwoRuns()
		{
			string file = FlashFile("demo.8ek", 0x24, AppHeader);
			Run(file, "-sc", "base=1024");
			Run(file, "-sc", "base=1024");

			// The second run must not add duplicate lines, so each relocated call target appears
			// once, in table order.
			Assert.Equal(new[] { "000B77", "000410" }, File.ReadAllLines("demo_calls.txt"));
		}

		[Fact]
		public void OsWithTextVersionAndPlainPayload()
		{
			// The payload does not start with "eZ8", so it is saved only as os_data.img and no
			// code+data image is made.
			var payload = Bytes("OS!", new byte[] { 0xCD, 1, 2, 3 });
			string output = Run(FlashFile("os.8eu", 0x23, Field(0x8100, Bytes(
				Field(0x8120, Encoding.ASCII.GetBytes("AB")),
				Field(0x8170, payload)))));

			Assert.Contains("* Variable type: OS (23)", output);
			Assert.Contains("* Field: Version: AB", output);
			Assert.Contains("Done.", output);
			Assert.DoesNotContain("eZ8", output);
			Assert.Equal(payload, File.ReadAllBytes("os_data.img"));
			Assert.False(File.Exists("os_codeData.img"));
		}

		[Fact]
		public void UnknownTypeIsNotParsed()
		{
			string output = Run(FlashFile("other.8xp", 0x06, new byte[] { 1, 2, 3, 4, 5 }));

			Assert.Contains("* Variable type: Unknown (06)", output);
			Assert.Contains("* Variable size: 5 bytes", output);
			Assert.Contains("Done.", output);
			Assert.DoesNotContain("Interpreting", output);
			// Type 0x06 is not interpreted, so no image is written beside the input.
			Assert.Single(Directory.GetFiles("."));
		}

		[Fact]
		public void BadInputShowsUsageWithError()
		{
			// 100 zero bytes lack the **TIFL** signature.
			File.WriteAllBytes("plain.8ek", new byte[100]);
			string output = Run("plain.8ek");
			Assert.Contains("Usage: Analyze8EX", output);
			Assert.Contains("Invalid flash header", output);

			output = Run(FlashFile("flat.8ek", 0x24, Field(0x8010, 0x01, 0x04)));
			Assert.Contains("Usage: Analyze8EX", output);
			Assert.Contains("Invalid initial field: 8010", output);
			Assert.DoesNotContain("Done.", output);
		}

		[Fact]
		public void FieldLengthCodesAsHeaderWalksSubfields()
		{
			// Length codes: 0 for none, C for 12 inline, D for a one-byte length (20), E for two
			// bytes (0x012C = 300), F for four bytes (5). Header sizes are therefore 2, 2, 3, 4
			// and 6.
			var data = Bytes(
				new byte[] { 0x80, 0x10 },
				new byte[] { 0x80, 0x2C }, new byte[12],
				new byte[] { 0x80, 0x3D, 20 }, new byte[20],
				new byte[] { 0x80, 0x4E, 0x01, 0x2C }, new byte[300],
				new byte[] { 0x80, 0x5F, 0, 0, 0, 5 }, new byte[5]);
			var header = new ApplicationHeader(Bytes(new byte[] { 0xFF, 0x80, 0x0F, 0, 0, (byte)(data.Length >> 8), (byte)data.Length }, data), 1);

			Assert.Equal(data.Length, header.ApplicationSize);
			Assert.Equal(new[] { 0x8010, 0x8020, 0x8030, 0x8040, 0x8050 }, header.SubFields.Select(f => f.FieldId));
			Assert.Equal(new[] { 0, 12, 20, 300, 5 }, header.SubFields.Select(f => f.Data.Length));
			Assert.Equal(new[] { 2, 2, 3, 4, 6 }, header.SubFields.Select(f => f.FieldHeaderLength));
			// RawData covers the 6-byte header from 0x80 onward plus the data, but not the leading
			// 0xFF passed over by start offset 1.
			Assert.Equal(data.Length + 6, header.RawData.Length);
		}
	}
}
