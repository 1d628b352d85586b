/*
 * Drives DorsaTro sessions through their buttons and menus while a Receiver object answers on a
 * numbered port at a set baud, then checks the session's controls, its message pane and the
 * receiver's Log. Run does the core work: it clears the message pane, starts an action and pumps
 * the UI until the pane holds enough Completed or Failed lines. Most tests call Detect first, so
 * the session has learnt the receiver type before anything is installed. Each Receiver must exist
 * before its run starts, because creating one points SERIAL_PORT_DIR at its folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Raven.DorsaTro;
using Xunit;

namespace Tests
{
	// DorsaTro runs TortaDex and the loader from its buttons and menus, against the receiver stand-in.
	public class DorsaTroRunTests
	{
		/// <summary>
		/// Run counts these two lines to tell that a run has ended, whether it succeeded or failed.
		/// </summary>
		const string Completed = "Application completed successfully!";
		const string Failed = "The application failed.";

		static RichTextBox Messages(MainForm session)
		{
			return Screens.Find<RichTextBox>(session, "MessageEdit");
		}

		static int Count(string text, string part)
		{
			// Counts non-overlapping occurrences of part; Regex.Escape makes characters such as
			// '.' match literally rather than as pattern syntax.
			return Regex.Matches(text, Regex.Escape(part)).Count;
		}

		// Starts a run and waits for its end; the messages.
		static string Run(MainForm session, Action start, int ends = 1, int seconds = 60)
		{
			RichTextBox messages = Messages(session);
			// Clearing first means only this run's end lines are counted. Without it, a Completed
			// line left by an earlier run, such as Detect's, would satisfy the wait at once.
			messages.Clear();
			start();
			// Pumps the UI until the Completed and Failed lines together reach ends, or until
			// seconds*1000 ms pass; on timeout the assert fails with the pane text as its message.
			// For example, ends = 2 with seconds = 120 waits up to 120000 ms for two end lines.
			Assert.True(Screens.Pump(() => Count(messages.Text, Completed) + Count(messages.Text, Failed) >= ends, seconds * 1000), messages.Text);
			return messages.Text;
		}

		static void Press(MainForm session, string button)
		{
			Screens.Find<Button>(session, button).PerformClick();
		}

		static Receiver Receiver(int port, int baud, params string[] options)
		{
			Receiver receiver = new Receiver(port, baud, options);
			// The variable is process-wide, so the most recently created Receiver decides which
			// folder later runs use.
			Environment.SetEnvironmentVariable("SERIAL_PORT_DIR", receiver.PortFolder);
			return receiver;
		}

		static void Detect(MainForm session)
		{
			// Detection must end in Completed, because the asserts that follow depend on the
			// product it chose.
			Assert.Contains(Completed, Run(session, () => Press(session, "DetectReceiverType")));
		}

		[Fact]
		public void DetectReceiverTypeChoosesTheProduct()
		{
			using (new ProcessNamedDorsaTro())
			using (DorsaTroWindow window = new DorsaTroWindow())
			{
				MainForm session = window.NewSession();
				// Each row holds the receiver's options, the product the combo should then show,
				// and the text the install button should take.
				var cases = new[] {
					new[] { "-e OEMV3", "Phoenix 300B", "Update GPS Firmware" }, new[] { "-e OEMV1", "Phoenix 200N", "Update GPS Firmware" },
					new[] { "-e OEM6", "Phoenix 300USB", "Update GPS Firmware" }, new[] { "-e OEMSTAR", "Phoenix 200N_OEMSTAR", "Update GPS Firmware" },
					new[] { "-o", "Phoenix 300A", "Install" } };
				foreach (string[] type in cases)
				{
					// The receiver lives only for the detection; the asserts after it read the
					// session's controls and do not touch the port.
					using (Receiver(1, 9600, type[0]))
						Detect(session);
					ComboBox products = Screens.Find<ComboBox>(session, "ProductCombo");
					Assert.True(products.Visible);
					Assert.Equal(type[1], products.Text);
					Button install = Screens.Find<Button>(session, "InstallButton");
					Assert.True(install.Enabled);
					Assert.Equal(type[2], install.Text);
					// The front-panel update button shows for every product in the table except
					// Phoenix 300A.
					Assert.Equal(type[1] != "Phoenix 300A", Screens.Find<Button>(session, "btnUpdatePhoenixFirmware").Visible);
					Assert.True(Screens.Field<MenuItem>(session, "ToolsAuthorizationMenu").Enabled);
				}
			}
		}

		[Fact]
		public void InstallThroughTheLoaderSkipsTheLoadedVersions()
		{
			using (new ProcessNamedDorsaTro())
			using (DorsaTroWindow window = new DorsaTroWindow())
			using (Receiver receiver = Receiver(1, 9600, "-o", "-f", "RX410=4.90"))
			{
				MainForm session = window.NewSession();
				Detect(session);
				// Install is pressed only after Detect, so it acts on the detected product. The
				// receiver already reports RX410 at 4.90, so the messages name that file as
				// already loaded.
				string messages = Run(session, () => Press(session, "InstallButton"));
				Assert.Contains("Version information was found.", messages);
				Assert.Contains("Download 60.00% complete", messages);
				Assert.Contains("The file \"RX410\", version \"4.90\", is already loaded.", messages);
				Assert.Contains(Completed, messages);
				// A completed install leaves a file in the Recent folder, named after the port and
				// product as the session title shows them.
				Assert.True(File.Exists(Path.Combine(Programs.Folder, "Recent", "COM 01 - Phoenix 300A.RL.XML")));
			}
		}

		[Fact]
		public void Phoenix300BInstallsThroughThePassthruThenTheEngine()
		{
			using (new ProcessNamedDorsaTro())
			using (DorsaTroWindow window = new DorsaTroWindow())
			using (Receiver receiver = Receiver(1, 19200, "-e", "OEMV3", "-f", "APP=1.0"))
			{
				MainForm session = window.NewSession();
				Detect(session);
				// This install writes two end lines, so Run waits for ends = 2 with up to 120
				// seconds; the Count below checks that both lines are Completed.
				string messages = Run(session, () => Press(session, "InstallButton"), 2, 120);
				Assert.Contains("Welterex passthru set bit rate to: 9600", messages);
				// The 27 bytes on the session side match the count the receiver log gives for
				// OEMV3.bin, reached through the pass-through at 9600 baud.
				Assert.Contains("The receiver took 27 bytes", messages);
				Assert.Equal(2, Count(messages, Completed));
				Assert.Contains("pass-through to the OEMV3 engine, now at 9600 baud", receiver.Log);
				Assert.Contains("loader took \"OEMV3.bin\": 27 bytes", receiver.Log);
			}
		}

		[Fact]
		public void UpdateFrontPanelLoadsThePanelsImage()
		{
			using (new ProcessNamedDorsaTro())
			using (DorsaTroWindow window = new DorsaTroWindow())
			{
				MainForm session = window.NewSession();
				// Each pair is the engine option and the image size the receiver log should
				// report.
				foreach (string[] type in new[] { new[] { "OEMV3", "64" }, new[] { "OEM6", "48" } })
				{
					using (Receiver receiver = Receiver(1, 9600, "-e", type[0]))
					{
						Detect(session);
						Assert.Contains(Completed, Run(session, () => Press(session, "btnUpdatePhoenixFirmware")));
						Assert.Contains("took the image: " + type[1] + " bytes from 120000", receiver.Log);
						Assert.Contains("sent the image checksum", receiver.Log);
					}
				}
			}
		}

		[Fact]
		public void AuthorizationSendsTheCodeThroughTortaDex()
		{
			using (new ProcessNamedDorsaTro())
			using (DorsaTroWindow window = new DorsaTroWindow())
			{
				MainForm session = window.NewSession();
				foreach (string type in new[] { "-e OEMV3", "-o" })
				{
					using (Receiver receiver = Receiver(1, 9600, type))
					{
						Detect(session);
						// The dialog's answer is registered before the menu click that opens it.
						// The code ends with the option text, so each pass's log line can only
						// match that pass.
						Screens.Answer<FormAuthorization>(dialog =>
						{
							dialog.AuthorizationCode = "1234 ABCD " + type;
							Screens.Press(dialog, "Send");
						});
						Assert.Contains(Completed, Run(session, () => Screens.Click(session, "ToolsAuthorizationMenu")));
						Assert.Contains("authorization code: 1234 ABCD " + type, receiver.Log);
					}
				}

				// Cancelled, nothing runs and the session leaves the run state.
				Screens.Answer<FormAuthorization>(dialog => Screens.Press(dialog, "Cancel"));
				// No Run here: with nothing started there is no end line to wait for, so the
				// button states are read at once.
				Screens.Click(session, "ToolsAuthorizationMenu");
				Assert.True(Screens.Find<Button>(session, "InstallButton").Enabled);
				Assert.False(Screens.Find<Button>(session, "AbortButton").Enabled);
			}
		}

		[Fact]
		public void DownloadSendsTheChosenFile()
		{
			using (DorsaTroWindow window = new DorsaTroWindow())
			using (Receiver receiver = Receiver(1, 9600))
			{
				MainForm session = window.NewSession();
				// The text "chosen file" is 11 ASCII characters, which gives the 11 bytes that
				// both the messages and the receiver log report.
				string file = Path.Combine(receiver.PortFolder, "chosen.HEX");
				File.WriteAllText(file, "chosen file");
				// Mono's file dialog starts in the Desktop folder, and takes no file while it is missing.
				Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
				// The file dialog's answer is set before the Download menu click that shows the
				// dialog.
				Screens.AnswerFileDialog(file);
				string messages = Run(session, () => Screens.Click(session, "ToolsDownloadMenu"));
				Assert.Contains("The receiver took 11 bytes", messages);
				Assert.Contains(Completed, messages);
				Assert.Contains("loader took \"chosen.HEX\": 11 bytes", receiver.Log);
			}
		}

		[Fact]
		public void AutobaudAndAutodetectSetThePort()
		{
			using (DorsaTroWindow window = new DorsaTroWindow())
			{
				MainForm session = window.NewSession();
				// Autobaud on port 1 must find the receiver's 57600; the status bar and the title
				// then reflect it, and the title still ends in '*'.
				using (Receiver(1, 57600))
					Assert.Contains(Completed, Run(session, () => Screens.Click(session, "PortAutobaudMenu")));
				Assert.Equal("Connection: 57600", Screens.Field<StatusBarPanel>(session, "ConnectionBaudPanel").Text);
				Assert.Equal("COM 01 - Phoenix 300A*", session.Text);

				// Autodetect finds the receiver on port 2 at 115200 and moves the session's
				// PortNumber and title there.
				using (Receiver(2, 115200))
					Assert.Contains(Completed, Run(session, () => Screens.Click(session, "PortAutodetectMenu")));
				Assert.Equal(2, session.PortNumber);
				Assert.Equal("Connection: 115200", Screens.Field<StatusBarPanel>(session, "ConnectionBaudPanel").Text);
				Assert.Equal("COM 02 - Phoenix 300A*", session.Text);
			}
		}

		[Fact]
		public void AbortAndAMissingReceiverEndTheRunAsFailed()
		{
			using (DorsaTroWindow window = new DorsaTroWindow())
			{
				MainForm session = window.NewSession();
				// The receiver is on port 5 while the session still uses port 1, so autobaud finds
				// no COM1 and the run ends as Failed.
				using (Receiver(5, 9600))
				{
					string missing = Run(session, () => Screens.Click(session, "PortAutobaudMenu"));
					Assert.Contains("The COM port \"COM1:\" is not available.", missing);
					Assert.Contains(Failed, missing);
				}

				using (Receiver(1, 2400))
				{
					string aborted = Run(session, () =>
					{
						Screens.Click(session, "PortAutobaudMenu");
						Assert.True(Screens.Find<Button>(session, "AbortButton").Enabled);
						// Waiting for "Found available port" makes the abort land while the run is
						// under way rather than before it starts; the pump's result is not
						// asserted.
						Screens.Pump(() => Messages(session).Text.Contains("Found available port"), 10000);
						Press(session, "AbortButton");
					});
					// An aborted run still writes the Failed line, and that line is what lets
					// Run's wait finish.
					Assert.Contains("USER ABORTED", aborted);
					Assert.Contains(Failed, aborted);
					Assert.False(Screens.Find<Button>(session, "AbortButton").Enabled);
				}
			}
		}
	}
}
