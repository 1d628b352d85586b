/*
 * Starts the built programs as child processes and captures what they print. Programs.Run launches
 * a managed program under mono and returns its exit code and both output streams. Receiver starts
 * the native receiver program in a fresh temporary port folder and collects its output lines into
 * a log, which tests poll with WaitFor. Both pass the port folder to the child through
 * SERIAL_PORT_DIR, so a program under test and a receiver find the same ports. A Receiver must be
 * disposed, which ends its process and deletes its folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Tests
{
	// What a run of one of the built programs printed, and how it ended.
	sealed class Result
	{
		public int ExitCode;
		public string Output;
		public string Errors;
	}

	// Runs the built programs of out/ as their users do, under mono; they start in the port folder.
	static class Programs
	{
		/// <summary>
		/// The folder the test assembly runs from, where the built programs and the files they read
		/// lie; DorsaTroWindow also works from it.
		/// </summary>
		public static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;

		public static Result Run(string portFolder, string program, params string[] arguments)
		{
			// An argument holding a space is wrapped in double quotes so it stays one argument;
			// every other argument is passed as it is.
			ProcessStartInfo info = new ProcessStartInfo("mono",
				Path.Combine(Folder, program) + " " + string.Join(" ", arguments.Select(a => a.Contains(" ") ? "\"" + a + "\"" : a)));
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			info.RedirectStandardError = true;
			info.WorkingDirectory = portFolder;
			info.EnvironmentVariables["SERIAL_PORT_DIR"] = portFolder;
			using (Process process = Process.Start(info))
			{
				// Standard error is read asynchronously while standard output is read to its end,
				// so a program that fills its error pipe cannot stall while this thread waits on
				// output.
				System.Threading.Tasks.Task<string> errors = process.StandardError.ReadToEndAsync();
				string output = process.StandardOutput.ReadToEnd();
				// After 180000 ms, three minutes, a program still running fails the test instead
				// of hanging it.
				Assert.True(process.WaitForExit(180000), program + " did not end");
				return new Result { ExitCode = process.ExitCode, Output = output, Errors = errors.Result };
			}
		}
	}

	// The receiver stand-in on its own port folder, logging what it takes.
	sealed class Receiver : IDisposable
	{
		/// <summary>
		/// Each receiver gets its own folder under the temp path, made unique by a GUID, unless the
		/// second constructor is given another receiver's folder.
		/// </summary>
		public readonly string PortFolder = Path.Combine(Path.GetTempPath(), "ports-" + Guid.NewGuid().ToString("N"));
		readonly Process process;
		readonly List<string> log = new List<string>();

		public Receiver(int port, int baud, params string[] options) : this(null, port, baud, options)
		{
		}

		// A receiver on a port of another receiver's folder.
		public Receiver(string portFolder, int port, int baud, params string[] options)
		{
			PortFolder = portFolder ?? PortFolder;
			Directory.CreateDirectory(PortFolder);
			ProcessStartInfo info = new ProcessStartInfo(Path.Combine(Programs.Folder, "receiver"),
				string.Join(" ", options) + " " + port + " " + baud);
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			info.EnvironmentVariables["SERIAL_PORT_DIR"] = PortFolder;
			process = Process.Start(info);
			// Lines arrive on another thread, so log is locked here and in Log; a null Data marks
			// the end of the stream.
			process.OutputDataReceived += (sender, e) => { if (e.Data != null) lock (log) log.Add(e.Data); };
			process.BeginOutputReadLine();
			// The receiver counts as ready once it prints a line containing "receiver "; a
			// constructor that sees none in 5 seconds fails the test.
			Assert.True(WaitFor("receiver ", 5000));
		}

		public string Log
		{
			get { lock (log) return string.Join("\n", log); }
		}

		/// <summary>
		/// Polls every 50 ms, and then checks once more, so a line that arrives in the last
		/// interval still counts; 5000 ms gives 100 polls.
		/// </summary>
		public bool WaitFor(string text, int milliseconds)
		{
			for (int waited = 0; waited < milliseconds; waited += 50)
			{
				if (Log.Contains(text))
					return true;
				Thread.Sleep(50);
			}
			return Log.Contains(text);
		}

		/// <summary>
		/// The Exists check matters when two receivers share a folder: the first one disposed
		/// deletes it with all it holds.
		/// </summary>
		public void Dispose()
		{
			if (!process.HasExited)
				process.Kill();
			process.WaitForExit();
			if (Directory.Exists(PortFolder))
				Directory.Delete(PortFolder, true);
		}
	}
}
