/*
 * Tests ConsoleThread against a generated shell script standing in for the console program. Run
 * subscribes to both streams and ExitEvent, starts a state, and waits for the exit. It then
 * returns the lines and the code. The tests check each state's arguments, the exit code, one end
 * per stream, a kill reported as failure, and an abort reporting nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Raven.DorsaTro;
using Xunit;

namespace Tests
{
	// ConsoleThread with a program that prints its arguments and ends as it is told.
	public class ConsoleThreadTests
	{
		static string Program(string body)
		{
			// A uniquely named temporary script made executable with chmod, so these tests need
			// /bin/sh and chmod.
			string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".sh");
			File.WriteAllText(file, "#!/bin/sh\n" + body + "\n");
			Process.Start("chmod", "+x " + file).WaitForExit();
			return file;
		}

		// Runs the state to its end; the output lines and the exit code.
		static Tuple<List<string>, List<string>, int> Run(ConsoleThread thread, ConsoleThread.States state)
		{
			List<string> output = new List<string>(), errors = new List<string>();
			// Left at int.MinValue, so a missing ExitEvent would not pass as a real code.
			int exitCode = int.MinValue;
			ManualResetEvent ended = new ManualResetEvent(false);
			// The null end markers are filtered out, leaving only real lines.
			thread.StdOutThread.MessageEvent += line => { if (line != null) output.Add(line); };
			thread.StdErrThread.MessageEvent += line => { if (line != null) errors.Add(line); };
			thread.ExitEvent += code => { exitCode = code; ended.Set(); };
			thread.Start(state);
			Assert.Equal(state, thread.State);
			// ExitEvent arrives on a reader thread, so the test blocks for up to 10 s on the
			// event.
			Assert.True(ended.WaitOne(10000));
			return Tuple.Create(output, errors, exitCode);
		}

		[Fact]
		public void EachStateHasItsArguments()
		{
			// echo "$@" joins the received arguments with single spaces, so the expected strings
			// carry no quotes. exit 3 checks that the exit code is passed through.
			string program = Program("echo \"$@\"\necho done >&2\nexit 3");
			var expected = new Dictionary<ConsoleThread.States, string>
			{
				{ ConsoleThread.States.Install, "-port 4 -connectionbaud 19200 -downloadbaud 57600 -installlist /r/COM 04.RL.XML -progressbar" },
				{ ConsoleThread.States.P300BInstall, "-port 4 -connectionbaud 19200 -downloadbaud 57600 -installlist /r/COM 04.RL.XML -progressbar" },
				{ ConsoleThread.States.Autobaud, "-port 4 -autobaud -progressbar" },
				{ ConsoleThread.States.Autodetect, "-autodetect -progressbar" },
				{ ConsoleThread.States.SerialNumber, "-port 4 -connectionbaud 19200 -serialnumber -codefile codes file.txt" },
				{ ConsoleThread.States.Authorize, "-port 4 -connectionbaud 19200 -authcode ABCD EF01 -authorize -progressbar" },
				{ ConsoleThread.States.DownloadFile, "-port 4 -connectionbaud 19200 -downloadbaud 57600 -downloadfile my file.bin -progressbar" },
				{ ConsoleThread.States.AuthViaTortaDex, "auth.txt 4 19200" },
				{ ConsoleThread.States.DetectViaTortaDex, "DetectReceiver.txt 4 19200" },
				{ ConsoleThread.States.RunTortaDexPassthru, "Passthru.txt 4 19200" },
				{ ConsoleThread.States.InstallViaTortaDex, "FrontPanel.txt 4 19200" },
				{ ConsoleThread.States.InstallNewViaTortaDex, "FrontPanelUSB.txt 4 19200" },
			};
			foreach (var pair in expected)
			{
				// A fresh ConsoleThread for each state, because Run adds new handlers on every
				// call.
				ConsoleThread thread = new ConsoleThread();
				thread.ApplicationName = program;
				thread.PortNumber = 4;
				thread.ConnectionBaud = 19200;
				thread.DownloadBaud = 57600;
				thread.InstallListName = "/r/COM 04.RL.XML";
				thread.CodeFilename = "codes file.txt";
				thread.Authorization = "ABCD EF01";
				thread.DownloadFilename = "my file.bin";
				var result = Run(thread, pair.Key);
				Assert.Equal(new[] { pair.Value }, result.Item1);
				Assert.Equal(new[] { "done" }, result.Item2);
				Assert.Equal(3, result.Item3);
				Assert.False(thread.IsRunning);
			}

			ConsoleThread withoutCodes = new ConsoleThread();
			withoutCodes.ApplicationName = program;
			// Defaults give port 1 and baud 9600, and an empty CodeFilename leaves out -codefile.
			Assert.Equal(new[] { "-port 1 -connectionbaud 9600 -serialnumber" }, Run(withoutCodes, ConsoleThread.States.SerialNumber).Item1);
			File.Delete(program);
		}

		[Fact]
		public void StreamThreadEndsWithItsStream()
		{
			// The end comes to the subscribers once, as null, and ends the worker.
			StreamThread reader = new StreamThread();
			int ends = 0;
			reader.MessageEvent += line => { if (line == null) Interlocked.Increment(ref ends); };
			// A short in-memory stream; only the single null end matters here.
			reader.Stream = new StreamReader(new MemoryStream(new byte[] { 65, 10, 66, 10 }));
			reader.Start();
			Assert.True(SpinWait.SpinUntil(() => !reader.IsRunning, 5000));
			Assert.Equal(1, ends);
		}

		[Fact]
		public void StopEndsTheRunAsFailedAndAbortRaisesNothing()
		{
			// exec makes sleep the process itself, so killing it closes the pipes and both readers
			// see their end.
			string program = Program("echo started\nexec sleep 30");
			ConsoleThread thread = new ConsoleThread();
			thread.ApplicationName = program;
			int exitCode = 0;
			ManualResetEvent ended = new ManualResetEvent(false);
			List<string> output = new List<string>();
			thread.StdOutThread.MessageEvent += line => { if (line != null) lock (output) output.Add(line); };
			thread.ExitEvent += code => { exitCode = code; ended.Set(); };

			thread.Start(ConsoleThread.States.Autodetect);
			// Waiting for the first line ensures the program is running before Stop.
			Assert.True(SpinWait.SpinUntil(() => { lock (output) return output.Count > 0; }, 5000));
			Assert.True(thread.IsRunning);
			thread.Stop();
			Assert.True(ended.WaitOne(5000));
			// A killed program never exits with 0.
			Assert.NotEqual(0, exitCode);
			// The exit comes from a reader's thread, which ends just after it.
			Assert.True(SpinWait.SpinUntil(() => !thread.StdOutThread.IsRunning && !thread.StdErrThread.IsRunning, 5000));

			ended.Reset();
			// The same instance is started again, showing that Start resets the stream count and
			// abort flag.
			thread.Start(ConsoleThread.States.Autodetect);
			Assert.True(SpinWait.SpinUntil(() => thread.IsRunning, 5000));
			thread.Abort();
			// After Abort no ExitEvent comes, even given a second to arrive.
			Assert.False(ended.WaitOne(1000));
			Assert.True(SpinWait.SpinUntil(() => !thread.IsRunning, 5000));
			File.Delete(program);
		}
	}
}
