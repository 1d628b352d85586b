/*
 * Exercises the loader's Parser over a Core, and its MessageTrap, without running the program.
 * Parse fills the Core with settings such as the port, the bauds and the flags, and returns a
 * SortedList of the commands to run. The list is keyed by Command, so the commands come out in
 * enum order, and errors go to Core.ErrorEvent. The port test talks to a Receiver through a real
 * Port to check Read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Raven.Com;
using Raven.RPR410Loader;
using Raven.RPR410Loader.Engine;
using Xunit;

namespace Tests
{
	// The rules that the loader's commands rest on: the command-line parser and the message trap.
	public class LoaderRuleTests
	{
		static SortedList Parse(Core core, params string[] commandLine)
		{
			// CommandLine must be set before Parse, and GetCommandList is read after it.
			Parser parser = new Parser(core);
			parser.CommandLine = commandLine;
			parser.Parse();
			return parser.GetCommandList();
		}

		[Fact]
		public void ParserListsTheCommandsInOrderAndKeepsTheData()
		{
			Core core = new Core();
			SortedList list = Parse(core, "-version", "-port", "4", "/connectionbaud", "19200", "-downloadbaud", "38400",
				"-authcode", "\"AB CD\"", "-nomessages", "-progressbar", "-codefile", "\"a b.txt\"", "-AutoBaud");

			// Settings such as -port and -downloadbaud land in the Core, not in the list. The
			// three actions are keyed by Command, so the SortedList orders them AutoBaud,
			// CodeFile, Version whatever their order on the line. '/' prefixes and mixed case are
			// accepted, and quotes are stripped from values.
			Assert.Equal(new object[] { Command.AutoBaud, Command.CodeFile, Command.Version }, new ArrayList(list.Keys).ToArray());
			Assert.Equal("a b.txt", list[Command.CodeFile]);
			Assert.Equal(4, core.Port.Number);
			Assert.Equal(19200, (int)core.Port.Baud);
			Assert.Equal(38400, (int)core.DownloadBaud);
			Assert.Equal("AB CD", core.Authorization);
			Assert.False(core.ShowMessages);
			Assert.True(core.ShowProgressBar);
		}

		[Fact]
		public void ParserErrorsEndInHelpOrDetails()
		{
			List<string> errors = new List<string>();
			Core core = new Core();
			// The same Core is reused for every parse below, so errors accumulate: index 0 comes
			// from -jump, 2 from the bad number and 3 from the incomplete command.
			core.ErrorEvent = errors.Add;

			// An empty command line lists Help alone.
			Assert.Equal(new object[] { Command.Help }, new ArrayList(Parse(core).Keys).ToArray());

			SortedList unknown = Parse(core, "-port", "2", "-jump");
			Assert.Equal(new object[] { Command.Help }, new ArrayList(unknown.Keys).ToArray());
			Assert.Equal("The argument \"-jump\" does not contain a valid command.", errors[0]);

			SortedList details = Parse(core, "-details", "jump");
			Assert.Equal(new object[] { Command.Details, Command.Help }, new ArrayList(details.Keys).ToArray());
			// Details maps to the command whose details to show. With the unknown name "jump" it
			// maps to Details itself, and Help is added.
			Assert.Equal(Command.Details, details[Command.Details]);

			// A bad number ends the parse; nothing runs on a port of 0.
			SortedList number = Parse(core, "-port", "two", "-version");
			// The parse stops at "two", so -version is never listed; Details points at Port.
			Assert.Equal(new object[] { Command.Details }, new ArrayList(number.Keys).ToArray());
			Assert.Equal(Command.Port, number[Command.Details]);
			Assert.Equal("The argument \"-port two\" does not contain a valid number.", errors[2]);

			SortedList incomplete = Parse(core, "-serialnumber", "-codefile");
			Assert.Equal(Command.CodeFile, incomplete[Command.Details]);
			Assert.True(incomplete.Contains(Command.SerialNumber));
			Assert.Equal("The command line contained an incomplete \"-codefile\" command.", errors[3]);

			// A command given twice is listed once.
			Assert.Equal(new object[] { Command.Version }, new ArrayList(Parse(core, "-version", "-version").Keys).ToArray());
		}

		[Fact]
		public void PortReadGivesWhatArrived()
		{
			using (Receiver receiver = new Receiver(3, 19200))
			using (Port port = new Port())
			{
				Environment.SetEnvironmentVariable("SERIAL_PORT_DIR", receiver.PortFolder);
				port.Number = 3;
				port.Baud = Baud._19200;
				port.Open();
				port.Write("log versiona\r\n");
				// WaitFor blocks for up to 5000 ms for the log line. The short sleep gives the
				// reply bytes time to reach the port before the single Read of up to 4096 bytes.
				Assert.True(receiver.WaitFor("sent the version log", 5000));
				Thread.Sleep(200);
				string text = port.Read(4096);
				Assert.StartsWith("#VERSIONA,COM3", text);
				Assert.EndsWith("\r\n", text, StringComparison.Ordinal);
			}
		}

		[Fact]
		public void MessageTrapCapturesOneBlockAtATime()
		{
			MessageTrap trap = new MessageTrap();
			trap.StartCharacters.Add('#');
			trap.EndCharacters.Add('\r');
			trap.EndCharacters.Add('\n');

			// The "noise" before '#' is skipped, and all 9 bytes are consumed. The block is not
			// complete yet, so ToString is still empty.
			byte[] first = Encoding.ASCII.GetBytes("noise#VER");
			Assert.Equal(first.Length, trap.Process(first, first.Length, 0));
			Assert.True(trap.FoundStart);
			Assert.Equal(string.Empty, trap.ToString());

			byte[] second = Encoding.ASCII.GetBytes("SION\r\nrest#NEXT\r\n");
			// "SION\r\n" is 6 bytes, so Process stops at index 6 with both end characters kept.
			// While a block is held, a further call consumes nothing and returns its start index.
			int index = trap.Process(second, second.Length, 0);
			Assert.Equal("#VERSION\r\n", trap.ToString());
			Assert.Equal(6, index);
			Assert.Equal(index, trap.Process(second, second.Length, index));

			// Reset empties the trap, so "rest#NEXT\r\n" is read to the end at 17, the length of
			// second.
			trap.Reset();
			Assert.Equal(string.Empty, trap.ToString());
			Assert.Equal(second.Length, trap.Process(second, second.Length, index));
			Assert.Equal("#NEXT\r\n", trap.ToString());
		}
	}
}
