/*
 * End-to-end tests that write a script into a receiver's port folder, run TortaDex.exe on it under
 * mono, and check TortaDex's output and exit code as well as the lines the receiver logged. The
 * helpers build Intel hex records with their checksums and write a seeded random two-segment
 * image, so a given segment always gives the same bytes. Arguments after the script name are the
 * port and, where given, the baud rate. A failed run shows as exit code -1 read as a signed byte,
 * because the process reports it as 255.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using TortaDex;
using Xunit;

namespace Tests
{
	// TortaDex.exe run on scripts as its users run it, against the receiver stand-in.
	public class TortaDexTests
	{
		/// <summary>
		/// The script always goes to script.txt in the port folder, so each call overwrites the
		/// last one, and its full path is the first argument.
		/// </summary>
		static Result Run(Receiver receiver, string script, params string[] arguments)
		{
			string file = Path.Combine(receiver.PortFolder, "script.txt");
			File.WriteAllText(file, script);
			return Programs.Run(receiver.PortFolder, "TortaDex.exe", new[] { file }.Concat(arguments).ToArray());
		}

		internal static string Record(int type, int address, params byte[] data)
		{
			// Bytes in record order: length, address high byte, address low byte, type, then data;
			// Record(4, 0, 0, 0x12) gives 02 00 00 04 00 12.
			byte[] record = new byte[] { (byte)data.Length, (byte)(address >> 8), (byte)address, (byte)type }.Concat(data).ToArray();
			// The checksum is the negated byte sum cut to one byte: 02+04+12 sums to 0x18, which
			// gives E8, so the record is :020000040012E8.
			return ":" + BitConverter.ToString(record).Replace("-", "") + ((byte)-record.Sum(b => b)).ToString("X2");
		}

		// An image in two 64K segments from the application base, 0x120000 unless given.
		static string HexFile(Receiver receiver, int segment = 0x12)
		{
			// Seeding with the segment makes two files built for the same segment identical.
			Random random = new Random(segment);
			StringBuilder hex = new StringBuilder();
			for (int part = 0; part < 2; part++)
			{
				hex.AppendLine(Record(4, 0, 0, (byte)(segment + part)));
				// Eight 16-byte records fill the first 0x80 bytes of each segment.
				for (int address = 0; address < 0x80; address += 16)
				{
					byte[] data = new byte[16];
					random.NextBytes(data);
					hex.AppendLine(Record(0, address, data));
				}
			}
			hex.AppendLine(":00000001FF");
			string file = Path.Combine(receiver.PortFolder, "image.hex");
			// Always image.hex, so a second call overwrites the first file; a test that needs two
			// images copies the first one away.
			File.WriteAllText(file, hex.ToString());
			return file;
		}

		[Fact]
		public void PlainLinesMessagesDelaysAndComments()
		{
			using (Receiver receiver = new Receiver(1, 19200))
			{
				// The comment line is never sent, and ~Message prints its words after a space with
				// the comma gone.
				Result result = Run(receiver, "~# not sent\nhello receiver\n~Message  Loading, the panel\n~Delay 300\n");
				Assert.Equal(0, result.ExitCode);
				Assert.Contains(" Loading the panel", result.Output);
				Assert.Contains("took: hello receiver", receiver.Log);
				Assert.DoesNotContain("not sent", receiver.Log);
			}
		}

		[Fact]
		public void WaitForMsgWaitsRetriesAndTimesOut()
		{
			using (Receiver receiver = new Receiver(2, 9600))
			{
				Result found = Run(receiver, "log versiona\n~WaitForMsg 2000 GPSCARD\n", "2", "9600");
				Assert.Equal(0, found.ExitCode);
				Assert.Contains("Recieved: GPSCARD in #VERSIONA", found.Output);

				// With retry count 1 the wait runs twice and times out both times, and the script
				// stops before its next line is sent.
				Result lost = Run(receiver, "log versiona\n~WaitForMsg 400 NOTHING 1\nnever sent\n", "2", "9600");
				Assert.Equal(-1, (sbyte)lost.ExitCode);
				Assert.Equal(2, lost.Output.Split('\n').Count(line => line.StartsWith("Timed out waiting for: NOTHING")));
				Assert.DoesNotContain("never sent", receiver.Log);
			}
		}

		[Fact]
		public void ResumeOnErrorGoesOnAndCancelOnErrorStops()
		{
			using (Receiver receiver = new Receiver(1, 19200))
			{
				// ~ResumeOnError lets the script go past a failed ~TestExist; after ~CancelOnError
				// the same failure ends it with -1.
				Result result = Run(receiver, "~ResumeOnError\n~TestExist missing.hex\nafter resume\n~Delay 200\n"
					+ "~CancelOnError\n~TestExist missing.hex\nafter cancel\n~Delay 200\n");
				Assert.Equal(-1, (sbyte)result.ExitCode);
				Assert.Contains("File: missing.hex does not exist", result.Output);
				Assert.Contains("took: after resume", receiver.Log);
				Assert.DoesNotContain("after cancel", receiver.Log);
			}
		}

		[Fact]
		public void SetBaudAndSetStopBitsChangeThePort()
		{
			using (Receiver receiver = new Receiver(3, 57600))
			{
				// TortaDex starts at 9600 against a 57600 receiver, so the first line is logged as
				// dropped; ~SetBaud 57600 then matches the receiver.
				Result result = Run(receiver, "dropped\n~Delay 200\n~SetBaud 57600\n~SetStopBits 2\ntwo stop bits\n~Delay 200\n"
					+ "~SetStopBits 1\none stop bit\n~Delay 200\n", "3", "9600");
				Assert.Equal(0, result.ExitCode);
				Assert.Contains("dropped at 9600 baud: dropped", receiver.Log);
				Assert.Contains("took with 2 stop bits: two stop bits", receiver.Log);
				Assert.Contains("took: one stop bit", receiver.Log);
			}
		}

		[Fact]
		public void DownloadThenVerifyChecksum()
		{
			using (Receiver receiver = new Receiver(4, 19200))
			{
				Result result = Run(receiver, "~Download " + HexFile(receiver) + "\n~VerifyChecksum\n", "4");
				Assert.Equal(0, result.ExitCode);
				Assert.Contains("Download 100% complete", result.Output);
				Assert.Contains("flash segment 0013", receiver.Log);
				// Two segments from 0x120000 end at 0x130080, which is 0x10080, or 65664 bytes,
				// past the base.
				Assert.Contains("took the image: 65664 bytes from 120000", receiver.Log);
				Assert.Contains("sent the image checksum", receiver.Log);

				// A second image after the first is sent in its turn; the loaders that are done
				// no longer take the receiver's lines.
				string first = Path.Combine(receiver.PortFolder, "first.hex");
				// Copied away because the next HexFile call overwrites image.hex.
				File.Copy(HexFile(receiver), first);
				string second = HexFile(receiver, 0x13);
				result = Run(receiver, "~Download " + first + "\n~Download " + second + "\n~VerifyChecksum\n"
					+ "log versiona\n~WaitForMsg 2000 VERSIONA\n", "4");
				Assert.Equal(0, result.ExitCode);
				// The first image is finished before the second image's segments, 0x13 and 0x14,
				// are flashed.
				Assert.Contains("took the image: 65664 bytes from 120000\nflash segment 0013\nflash segment 0014", receiver.Log);
				Assert.Single(result.Output.Split('\n'), line => line.Contains("#VERSIONA"));
			}
		}

		[Fact]
		public void AChecksumThatDiffersEndsTheScriptOnce()
		{
			using (Receiver receiver = new Receiver(4, 19200))
			{
				// Set for this process because here the engine runs in process, not under mono.
				Environment.SetEnvironmentVariable("SERIAL_PORT_DIR", receiver.PortFolder);
				string script = Path.Combine(receiver.PortFolder, "script.txt");
				// TortaDex builds its image from 0x110000, the receiver from 0x120000.
				File.WriteAllText(script, "~AppBase 110000\n~Download " + HexFile(receiver) + "\n~VerifyChecksum\n");
				TScriptEngine engine = new TScriptEngine(script, 4);
				int finished = 0;
				engine.OnFinished += () => finished++;
				// DoNextCommand is called once, and the rest of the script runs while Screens.Pump
				// processes messages below.
				engine.DoNextCommand();
				// Past the checksum's timeout.
				Screens.Pump(() => false, 7000);
				Assert.Contains("sent the image checksum", receiver.Log);
				// OnFinished fired only once for the failed checksum.
				Assert.Equal(1, finished);
				Assert.False(engine.Success);
			}
		}

		[Fact]
		public void DownloadWithoutCompressionAtAnotherBase()
		{
			// The -a option gives the receiver the same base, 0x300000, that ~AppBase gives
			// TortaDex, and segment 0x30 puts the image there.
			using (Receiver receiver = new Receiver(4, 19200, "-a", "300000"))
			{
				Result result = Run(receiver, "~AppBase 300000\n~ExpectEcho\n~Download " + HexFile(receiver, 0x30) + " NoCompression\n~VerifyChecksum\n", "4");
				Assert.Equal(0, result.ExitCode);
				Assert.Contains("took the image: 65664 bytes from 300000", receiver.Log);
			}
		}

		[Fact]
		public void ABadRecordIsSentAgainUntilTheErrorLimit()
		{
			using (Receiver receiver = new Receiver(4, 19200))
			{
				string hex = Path.Combine(receiver.PortFolder, "bad.hex");
				// One data record whose last byte, F1, is one below the F2 its bytes need, then
				// the end record.
				File.WriteAllText(hex, ":0400000001020304F1\n:00000001FF\n");
				Result result = Run(receiver, "~Download " + hex + "\n~VerifyChecksum\n", "4");
				Assert.Equal(-1, (sbyte)result.ExitCode);
				Assert.Contains("Download failed:Error Limit Exceeded", result.Output);
				// The receiver refuses the record eleven times, once for each send, before
				// TortaDex gives up at its error limit.
				Assert.Equal(11, receiver.Log.Split('\n').Count(line => line.StartsWith("refused a bad record")));
			}
		}

		[Fact]
		public void AutoBaudFromAWrongBaud()
		{
			using (Receiver receiver = new Receiver(5, 19200))
			{
				// TortaDex starts at 9600 against the 19200 receiver, times out once and then
				// settles on 19200.
				Result result = Run(receiver, "~AutoBaud\n", "5", "9600");
				Assert.Equal(0, result.ExitCode);
				Assert.Contains("Autobaud timeout", result.Output);
				Assert.Contains("Autobaud set bit rate to: 19200", result.Output);
			}
		}

		[Fact]
		public void PassthruToTheEngine()
		{
			using (Receiver receiver = new Receiver(6, 19200, "-f", "APP=1.0"))
			{
				Result result = Run(receiver, "~AutoBaud\n~WelterexPassthru\n~WelterexPassthruSuccess\n", "6", "19200");
				Assert.Equal(0, result.ExitCode);
				Assert.Contains("Welterex passthru set bit rate to: 9600", result.Output);
				Assert.Contains("pass-through to the OEMV3 engine, now at 9600 baud", receiver.Log);
			}

			// A unit from before 4.90 has no pass-through.
			using (Receiver receiver = new Receiver(6, 19200, "-o"))
			{
				Result result = Run(receiver, "~AutoBaud\n~WelterexPassthru\n~WelterexPassthruSuccess\n", "6", "19200");
				Assert.Equal(-1, (sbyte)result.ExitCode);
				Assert.Contains("Welterex Passthru failure", result.Output);
			}
		}

		[Fact]
		public void CheckPortsWritesTheirStates()
		{
			using (Receiver receiver = new Receiver(2, 19200))
			using (new Receiver(receiver.PortFolder, 5, 19200))
			{
				Result result = Run(receiver, "~CheckPorts\n", "2");
				Assert.Equal(0, result.ExitCode);
				Assert.Equal(new[] { "Com 2 Unavailable", "Com 5 Available" },
					File.ReadAllLines(Path.Combine(receiver.PortFolder, "comPorts.txt")));
			}
		}

		[Fact]
		public void BadScriptsEndWithAMessage()
		{
			using (Receiver receiver = new Receiver(1, 19200))
			{
				// Run without the script helper, so the named script does not exist in the working
				// folder.
				Result missing = Programs.Run(receiver.PortFolder, "TortaDex.exe", "none.txt");
				Assert.Equal(-1, (sbyte)missing.ExitCode);
				Assert.Contains("Script file none.txt does not exist", missing.Output);

				Result empty = Run(receiver, "");
				Assert.Equal(-1, (sbyte)empty.ExitCode);
				Assert.Contains("Script file is empty", empty.Output);

				// ~Delay without its time fails the syntax check, and the script ends without
				// running.
				Result bad = Run(receiver, "~Delay\n");
				Assert.Equal(-1, (sbyte)bad.ExitCode);
				Assert.Contains("Command: ~Delay has invalid syntax", bad.Output);
			}
		}
	}
}
