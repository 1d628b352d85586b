/*
 * Unit tests of TortaDex's rules, run without a receiver. THexUtils is checked on parsing Intel
 * hex records into an image and summing it, and on encoding lines, three hex digits to two
 * characters, and back. TTortaDex is driven over AnsweringPort, a fake port whose answers the test
 * releases one at a time. ScriptCommands and TScriptEngine's private SyntaxCheck are checked on
 * which commands and argument forms they accept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using SolreVan;
using TortaDex;
using Xunit;

namespace Tests
{
	// The rules under TortaDex's scripts: hex records, the 3/8 line encoding, the image checksum,
	// the script commands and the script syntax check.
	public class TortaDexRuleTests
	{
		[Fact]
		public void HexRecordsBuildTheImage()
		{
			THexUtils hex = new THexUtils();
			// ApplicationBase is where the image starts; records below it are left out, as the
			// next test shows.
			hex.ApplicationBase = 0x120000;

			// A type 04 record sets the upper address to 0x0012, so the data record next lands at
			// 0x120014, 0x14 past the base.
			Assert.Equal(THexUtils.HexRecordType.HEX_EXT_LINEAR_ADDR_RECORD, hex.ProcessHexLine(":020000040012E8"));
			Assert.Equal(THexUtils.HexStatus.HEX_OK, hex.status);
			Assert.Equal(THexUtils.HexRecordType.HEX_DATA_RECORD, hex.ProcessHexLine(":0400140001000000E7"));
			Assert.Equal(THexUtils.HexStatus.HEX_OK, hex.status);

			// The same record with its last byte one lower: the bytes no longer sum to zero modulo
			// 256, so it is a checksum error.
			hex.ProcessHexLine(":0400140001000000E6");
			Assert.Equal(THexUtils.HexStatus.HEX_RECORD_CHECKSUM_ERROR, hex.status);
			// A non-hex digit in the data, and a line without the leading colon, are format errors
			// instead.
			hex.ProcessHexLine(":04001400GG000000E7");
			Assert.Equal(THexUtils.HexStatus.HEX_RECORD_FORMAT_ERROR, hex.status);
			hex.ProcessHexLine("0400140001000000E7");
			Assert.Equal(THexUtils.HexStatus.HEX_RECORD_FORMAT_ERROR, hex.status);

			// Only the word at 0x14 counts: ~(0xAAAAAAAA + 1).
			Assert.Equal(0x55555554u, hex.ChecksumOnesCompliment32OnImage());
		}

		[Fact]
		public void ChecksumCarriesAroundAndAddsTheTailBytes()
		{
			THexUtils hex = new THexUtils();
			hex.ApplicationBase = 0x10000;
			// Below the base: left out of the image.
			hex.ProcessHexLine(":04FFF0000102030403");
			// Extended address 0x0001 puts the next record at 0x10014, inside the image.
			hex.ProcessHexLine(":020000040001F9");
			hex.ProcessHexLine(":050014000000000002E5");
			// 0xAAAAAAAA + 0 + 2, then the lone byte 2.
			Assert.Equal(~0xAAAAAAACu, hex.ChecksumOnesCompliment32OnImage());

			hex.ProcessHexLine(":04001400FFFFFFFFEC");
			// Adding 0xFFFFFFFF in ones' complement changes nothing: 0xAAAAAAAA, then + 2.
			Assert.Equal(~0xAAAAAAACu, hex.ChecksumOnesCompliment32OnImage());
		}

		[Fact]
		public void LineEncodingRoundTrips()
		{
			THexUtils hex = new THexUtils();
			// An extended address, a 16-byte data record and the end record, 15, 43 and 11
			// characters long.
			string[] lines = { ":020000040012E8", ":10001000A1B2C3D4E5F60718293A4B5C6D7E8F90C8", ":00000001FF" };
			foreach (string line in lines)
			{
				string encoded = hex.CompressTo64bitEncLine(line);
				Assert.StartsWith("#", encoded);
				// The colon is dropped and each group of up to three characters becomes two, plus
				// the #: 15 characters leave 14, five groups, so 11 characters.
				Assert.Equal((line.Length - 1 + 2) / 3 * 2 + 1, encoded.Length);
				string decoded = hex.Uncompress64bitEncLine(encoded);
				// Three digits for two characters: the last group is padded with zeros.
				Assert.Equal(line, decoded.Substring(0, line.Length));
				Assert.Equal(new string('0', decoded.Length - line.Length), decoded.Substring(line.Length));
			}
			// A line still in plain record form is refused by the decoder with System.Exception.
			Assert.Throws<System.Exception>(() => hex.Uncompress64bitEncLine(":00"));
		}

		// A port whose answers to the lines sent wait until the test hands them on.
		sealed class AnsweringPort : ICommPort
		{
			/// <summary>
			/// Only the line event is ever raised; the other events take handlers and drop them.
			/// </summary>
			public event TOnRxLineDelegate OnRxLineEvent;
			public event TOnTxLineDelegate OnTxLineEvent { add { } remove { } }
			public event TOnRxDataDelegate OnRxDataEvent { add { } remove { } }
			public Func<string, string> Answer;
			public readonly Queue<string> Answers = new Queue<string>();
			public bool IsOpen { get; set; }
			public ICommSettings Settings { get { return null; } }
			/// <summary>
			/// Open always throws, as a port that cannot be opened does; the test sets IsOpen
			/// directly when it needs an open port.
			/// </summary>
			public void Open() { throw new IOException("COM9 not available"); }
			public void Open(int Port, int Baud) { Open(); }
			public void Close() { IsOpen = false; }
			/// <summary>
			/// Each line sent is answered at once by Answer, but the answer waits in the queue
			/// until HandOn raises it, so the test steps the exchange on one thread.
			/// </summary>
			public void SendStringCRLF(string s) { Answers.Enqueue(Answer(s)); }
			public void HandOn() { OnRxLineEvent(this, Answers.Dequeue()); }
		}

		[Fact]
		public void LoaderRetriesEachLineAndEndsWhenThePortFails()
		{
			// Twelve records and the end, each refused once: one retry a line, under the limit.
			StringBuilder hex = new StringBuilder().AppendLine(TortaDexTests.Record(4, 0, 0, 0x12));
			// From 0x20 up to 0x4C by 4: twelve data records of four bytes each.
			for (int address = 0x20; address < 0x50; address += 4)
				hex.AppendLine(TortaDexTests.Record(0, address, 1, 0, 0, 0));
			hex.AppendLine(TortaDexTests.Record(1, 0));
			HashSet<string> refused = new HashSet<string>();
			// HashSet.Add is true only the first time a line is seen, so each distinct line is
			// refused once and accepted when sent again.
			AnsweringPort port = new AnsweringPort { IsOpen = true, Answer = line => refused.Add(line) ? "[Error] bad record" : "[Ok]" };
			TTortaDex loader = new TTortaDex(new MemoryStream(Encoding.ASCII.GetBytes(hex.ToString())), port);
			int finished = 0;
			loader.OnFinishedEvent += () => finished++;
			loader.Run();
			// Each answer handed on may make the loader send its next line, which queues another
			// answer; the loop stops once the loader finishes or nothing is queued.
			while (port.Answers.Count > 0 && finished == 0)
				port.HandOn();
			Assert.Equal(1, finished);
			Assert.True(loader.Successful);
			// Fourteen distinct lines were sent: the address record, twelve data records and the
			// end record.
			Assert.Equal(14, refused.Count);

			// A port that does not open ends the download as failed.
			port = new AnsweringPort();
			loader = new TTortaDex(new MemoryStream(Encoding.ASCII.GetBytes(hex.ToString())), port);
			loader.OnFinishedEvent += () => finished++;
			// finished counts on from the first loader, so 2 means this loader finished exactly
			// once, during Run.
			loader.Run();
			Assert.Equal(2, finished);
			Assert.False(loader.Successful);
		}

		[Fact]
		public void ScriptCommandsAreNamedAndParsed()
		{
			// Names match without regard to case, as ~delay and ~WELTEREXPASSTHRUSUCCESS show, and
			// ~# names a comment.
			Assert.Equal(TCommandIds.scSetBaud, ScriptCommands.GetCommandId("~SetBaud"));
			Assert.Equal(TCommandIds.scDelay, ScriptCommands.GetCommandId("~delay"));
			Assert.Equal(TCommandIds.scComment, ScriptCommands.GetCommandId("~#"));
			Assert.Equal(TCommandIds.scCheckPorts, ScriptCommands.GetCommandId("~CheckPorts"));
			Assert.Equal(TCommandIds.scWelterexPassthru, ScriptCommands.GetCommandId("~WelterexPassthru"));
			Assert.Equal(TCommandIds.scWelterexPassthruSuccess, ScriptCommands.GetCommandId("~WELTEREXPASSTHRUSUCCESS"));
			Assert.Equal(TCommandIds.scNotACommand, ScriptCommands.GetCommandId("~Jump"));

			// Parts are split on spaces and commas and trimmed, and empty parts are dropped: the
			// double space and the space before the comma add no items.
			Assert.Equal(new[] { "~WaitForMsg", "500", "Ok", "3" }, ScriptCommands.ParseCommand("~WaitForMsg  500,Ok , 3"));
		}

		[Fact]
		public void SyntaxCheckRefusesBadCommands()
		{
			// GetUninitializedObject makes the engine without running its constructor, which takes
			// a script file and a port; the private SyntaxCheck is then called on it through
			// reflection.
			object engine = FormatterServices.GetUninitializedObject(typeof(TScriptEngine));
			MethodInfo check = typeof(TScriptEngine).GetMethod("SyntaxCheck", BindingFlags.NonPublic | BindingFlags.Instance);
			string[] good = { "log versiona", "~SetBaud 9600", "~WaitForMsg 100 Ok", "~WaitForMsg 100 Ok 2",
				"~Download a.hex", "~Download a.hex nocompression", "~TestExist a.hex", "~AutoBaud" };
			// Refused: an empty line, an unknown command, missing or non-numeric arguments, an
			// unknown option after ~Download, a non-numeric count after ~WaitForMsg, and ~AppBase
			// without an address.
			string[] bad = { "", "~Jump", "~SetBaud", "~SetBaud fast", "~Delay", "~WaitForMsg 100", "~WaitForMsg soon Ok",
				"~WaitForMsg 100 Ok twice", "~Download", "~Download a.hex fast", "~TestExist", "~AppBase" };
			foreach (string line in good)
				Assert.True((bool)check.Invoke(engine, new object[] { line }), line);
			foreach (string line in bad)
				Assert.False((bool)check.Invoke(engine, new object[] { line }), line);
		}
	}
}
