/*
 * Opens DorsaTro's MDI window, creates sessions in it and drives menus and dialogs, checking
 * controls, window titles and the files written under Programs.Folder. Dialog and message-box
 * answers are registered before the click that shows them, so the answer is ready when the modal
 * form opens. ComSettingsSaveOpenAndRecent carries state across a restart: it saves a session,
 * reopens it, exits so Config.xml is written, edits that file and restarts the window. It then
 * checks that the Recent list and the Auto Reload option came back.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Raven.DorsaTro;
using Raven.XmlInstallList;
using Xunit;

namespace Tests
{
	// DorsaTro's windows, menus and dialogs, through the forms as the program joins them.
	public class DorsaTroScreenTests
	{
		[Fact]
		public void NewSessionListsTheProductsAndTheListEnablesOne()
		{
			using (DorsaTroWindow window = new DorsaTroWindow())
			{
				MainForm session = window.NewSession();
				ComboBox products = Screens.Find<ComboBox>(session, "ProductCombo");
				// A new session loads nine products and shows the first one, Phoenix 300A; at that
				// point the title holds only the port with a trailing '*'.
				Assert.Equal(9, products.Items.Count);
				Assert.Equal("Phoenix 300A", products.Text);
				Assert.Equal("COM 01*", session.Text);

				// Choosing a product in the combo changes the session's install list, prints the
				// product's description to the message pane and adds the product to the title.
				products.SelectedIndex = products.FindString("Phoenix 300B Engine");
				Assert.Equal("Phoenix 300B Engine", Screens.Field<InstallList>(session, "installList").ProductName);
				Assert.Contains("The OEMV3 engine of the Phoenix 300B.", Screens.Find<RichTextBox>(session, "MessageEdit").Text);
				Assert.Equal("COM 01 - Phoenix 300B Engine*", session.Text);
			}
		}

		[Fact]
		public void ComSettingsSaveOpenAndRecent()
		{
			using (DorsaTroWindow window = new DorsaTroWindow())
			{
				MainForm session = window.NewSession();
				// The dialog's fields are set and OK is pressed inside the answer; the click below
				// opens the dialog, and the new bauds then appear on the status bar panels.
				Screens.Answer<FormCom>(dialog =>
				{
					dialog.PortNumber = 3;
					dialog.ConnectionBaud = 19200;
					dialog.DownloadBaud = 57600;
					Screens.Press(dialog, "OK");
				});
				Screens.Click(session, "PortSettingsMenu");
				Assert.Equal("Connection: 19200", Screens.Field<StatusBarPanel>(session, "ConnectionBaudPanel").Text);
				Assert.Equal("Download: 57600", Screens.Field<StatusBarPanel>(session, "DownloadBaudPanel").Text);
				Assert.Equal("COM 03 - Phoenix 300A*", session.Text);

				// The reopened dialog starts from the saved port 3; Cancel must throw away the
				// change to 5.
				Screens.Answer<FormCom>(dialog =>
				{
					Assert.Equal(3, dialog.PortNumber);
					dialog.PortNumber = 5;
					Screens.Press(dialog, "Cancel");
				});
				Screens.Click(session, "PortSettingsMenu");
				Assert.Equal(3, session.PortNumber);

				// After this click Auto Reload is unchecked, which the Config.xml check after exit
				// also shows.
				Screens.Click(session, "OptionsReloadMenu");
				Assert.False(Screens.Field<MenuItem>(session, "OptionsReloadMenu").Checked);
				// Saving writes the session to Recent under the title's name, and the title loses
				// its '*' ending. That name becomes the only Recent entry on the MDI window's File
				// menu.
				Screens.Click(session, "FileSaveMenu");
				string saved = Path.Combine(Programs.Folder, "Recent", "COM 03 - Phoenix 300A.RL.XML");
				Assert.True(File.Exists(saved));
				Assert.Equal("COM 03 - Phoenix 300A\0", session.Text);
				MenuItem recent = Screens.Field<MenuItem>(window.Mdi, "FileRecentMenu");
				Assert.Equal(new[] { "COM 03 - Phoenix 300A" }, recent.MenuItems.Cast<MenuItem>().Select(item => item.Text));
				session.Close();

				Screens.AnswerFileDialog(saved);
				// Opening the saved file gives a new session, reached through window.Session. Its
				// title is the port alone and joins the head of the Recent list, while the port,
				// both bauds and all nine products come back from the file.
				Screens.Click(window.Mdi, "FileOpenMenu");
				MainForm opened = window.Session;
				Assert.Equal("COM 03\0", opened.Text);
				Assert.Equal(new[] { "COM 03", "COM 03 - Phoenix 300A" }, recent.MenuItems.Cast<MenuItem>().Select(item => item.Text));
				Assert.Equal(new[] { 3, 19200, 57600 }, new[] { opened.PortNumber, opened.ConnectionBaud, opened.DownloadBaud });
				Assert.Equal(9, Screens.Field<InstallList>(opened, "installList").GetProductCount());
				opened.Close();

				// The Recent list and Auto Reload outlive a restart; a session whose file is gone drops out.
				Screens.Click(window.Mdi, "FileExitMenu");
				// FileExitMenu writes Config.xml; an entry naming a missing file is spliced into
				// its MRUList before the restart.
				string config = File.ReadAllText(Path.Combine(Programs.Folder, "Config.xml"));
				Assert.Contains("<AutoReload>false</AutoReload>", config);
				File.WriteAllText(Path.Combine(Programs.Folder, "Config.xml"), config.Replace("</MRUList>",
					"<File><Name>Gone</Name><Location>gone.RL.XML</Location></File></MRUList>"));
				DorsaTroWindow.Restart();
				using (DorsaTroWindow restarted = new DorsaTroWindow())
				{
					// The File menu is popped up before the Recent submenu is read, as a user
					// opening it would.
					Screens.Popup(restarted.Mdi, "FileMenu");
					MenuItem list = Screens.Field<MenuItem>(restarted.Mdi, "FileRecentMenu");
					Assert.True(list.Enabled);
					Assert.Equal(new[] { "COM 03", "COM 03 - Phoenix 300A" }, list.MenuItems.Cast<MenuItem>().Select(item => item.Text));
					// Item 1 is the saved Phoenix 300A session; opening it after the restart
					// brings back its 19200 connection baud with Auto Reload still off.
					list.MenuItems[1].PerformClick();
					Assert.Equal(19200, restarted.Session.ConnectionBaud);
					Assert.False(Screens.Field<MenuItem>(restarted.Session, "OptionsReloadMenu").Checked);
				}
			}
		}

		[Fact]
		public void CloseAsksToSaveAChangedSession()
		{
			using (DorsaTroWindow window = new DorsaTroWindow())
			{
				string saved = Path.Combine(Programs.Folder, "Recent", "COM 01.RL.XML");
				MainForm session = window.NewSession();
				// Cancel keeps the session open. No closes it without writing COM 01.RL.XML, and
				// Yes on a fresh session writes it. Each answer is queued before the Close click
				// that asks the question.
				Screens.AnswerMessageBox("Cancel");
				Screens.Click(session, "FileCloseMenu");
				Assert.Single(window.Mdi.MdiChildren);

				Screens.AnswerMessageBox("No");
				Screens.Click(session, "FileCloseMenu");
				Assert.Empty(window.Mdi.MdiChildren);
				Assert.False(File.Exists(saved));

				session = window.NewSession();
				Screens.AnswerMessageBox("Yes");
				Screens.Click(session, "FileCloseMenu");
				Assert.Empty(window.Mdi.MdiChildren);
				Assert.True(File.Exists(saved));
			}
		}

		[Fact]
		public void SaveLogWritesTheMessages()
		{
			using (DorsaTroWindow window = new DorsaTroWindow())
			{
				MainForm session = window.NewSession();
				// A GUID name gives a fresh temporary path; the file is deleted at the end.
				string log = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".TXT");
				Screens.Popup(session, "FileMenu");
				Assert.True(Screens.Field<MenuItem>(session, "FileSaveLogMenu").Enabled);
				Screens.AnswerFileDialog(log);
				Screens.Click(session, "FileSaveLogMenu");
				// The saved log holds the product description printed when the session opened.
				Assert.Contains("Phoenix 300A receiver, loaded by the loader.", File.ReadAllText(log));
				File.Delete(log);
			}
		}

		[Fact]
		public void InstallListDialogChoosesWhatIsLoaded()
		{
			using (DorsaTroWindow window = new DorsaTroWindow())
			{
				MainForm session = window.NewSession();
				string list = Path.Combine(Programs.Folder, "testdata", "InstallList.xml");
				Screens.Answer<FormInstallList>(dialog =>
				{
					TreeView tree = Screens.Find<TreeView>(dialog, "InstallTree");
					// The dialog starts with the session's nine products; opening the sample list
					// replaces them with its two.
					Assert.Equal(9, tree.Nodes.Count);
					Screens.AnswerFileDialog(list);
					Screens.Click(dialog, "FileOpenMenu");
					Assert.Equal(new[] { "PRODUCT: Phoenix 300A", "PRODUCT: Phoenix 300B Engine" }, tree.Nodes.Cast<TreeNode>().Select(node => node.Text));

					// The engine file's two variation nodes start as [false, true]. Unchecking the
					// file clears both, and checking variation 0 checks the file again. The list
					// therefore ends with only variation 0, version 3.100, enabled.
					TreeNode engine = tree.Nodes[1].Nodes[0];
					Assert.Equal(new[] { false, true }, engine.Nodes.Cast<TreeNode>().Select(node => node.Checked));
					engine.Checked = false;
					Assert.Equal(new[] { false, false }, engine.Nodes.Cast<TreeNode>().Select(node => node.Checked));
					engine.Nodes[0].Checked = true;
					Assert.True(engine.Checked);
					tree.Nodes[0].Checked = true;

					tree.SelectedNode = engine.Nodes[1];
					// Selecting a variation shows its notes, and selecting the file shows its
					// description.
					Assert.Equal("NOTES:  Current engine", Screens.Find<RichTextBox>(dialog, "NotesEdit").Text);
					tree.SelectedNode = engine;
					Assert.Equal("DESCRIPTION:  Engine firmware", Screens.Find<RichTextBox>(dialog, "NotesEdit").Text);
					Screens.Press(dialog, "OK");
				});
				// After OK the session holds the dialog's list: two products, product 0 enabled,
				// and only version 3.100 gathered for the engine file. MDIForm.ListName records
				// the opened path.
				Screens.Click(session, "OptionsInstallMenu");

				InstallList chosen = Screens.Field<InstallList>(session, "installList");
				Assert.Equal(2, chosen.GetProductCount());
				Assert.True(chosen.GetProduct(0).Enabled);
				Assert.Equal(new[] { "3.100" }, chosen.GetProduct(1).GetFile(0).GatherVariations().Select(v => v.Version));
				Assert.Equal(list, MDIForm.ListName);

				// Cancel must drop the unchecking of product 0, which stays enabled.
				Screens.Answer<FormInstallList>(dialog =>
				{
					Screens.Find<TreeView>(dialog, "InstallTree").Nodes[0].Checked = false;
					Screens.Press(dialog, "Cancel");
				});
				Screens.Click(session, "OptionsInstallMenu");
				Assert.True(Screens.Field<InstallList>(session, "installList").GetProduct(0).Enabled);
			}
		}

		[Fact]
		public void WindowMenuArrangesAndClosesTheSessions()
		{
			using (DorsaTroWindow window = new DorsaTroWindow())
			{
				Screens.Popup(window.Mdi, "WindowMenu");
				// Cascade is disabled while no session is open; two new sessions enable it.
				Assert.False(Screens.Field<MenuItem>(window.Mdi, "WindowCascadeMenu").Enabled);
				window.NewSession();
				window.NewSession();
				Screens.Popup(window.Mdi, "WindowMenu");
				Assert.True(Screens.Field<MenuItem>(window.Mdi, "WindowCascadeMenu").Enabled);
				Form[] sessions = window.Mdi.MdiChildren;

				// Tiling vertically puts the two sessions side by side with the same Top. Tiling
				// horizontally puts one above the other with the same Left, and cascading offsets
				// both.
				Screens.Click(window.Mdi, "WindowVerticalMenu");
				Assert.Equal(sessions[0].Top, sessions[1].Top);
				Assert.NotEqual(sessions[0].Left, sessions[1].Left);
				Screens.Click(window.Mdi, "WindowHorizontalMenu");
				Assert.Equal(sessions[0].Left, sessions[1].Left);
				Assert.NotEqual(sessions[0].Top, sessions[1].Top);
				Screens.Click(window.Mdi, "WindowCascadeMenu");
				Assert.NotEqual(sessions[0].Left, sessions[1].Left);
				Assert.NotEqual(sessions[0].Top, sessions[1].Top);
				// Arrange Icons must leave a minimized session minimized.
				sessions[0].WindowState = FormWindowState.Minimized;
				Screens.Click(window.Mdi, "WindowArrangeMenu");
				Assert.Equal(FormWindowState.Minimized, sessions[0].WindowState);

				// Each open session gets one No answer, for the save question that closing it
				// asks. The closing can finish after the click returns, so the test pumps up to
				// 3000 ms for no children.
				Screens.AnswerMessageBox("No");
				Screens.AnswerMessageBox("No");
				Screens.Click(window.Mdi, "WindowCloseMenu");
				Assert.True(Screens.Pump(() => window.Mdi.MdiChildren.Length == 0, 3000));
			}
		}

		[Fact]
		public void AboutAndTheReceiverType()
		{
			using (DorsaTroWindow window = new DorsaTroWindow())
			{
				string shown = null;
				Screens.Answer<FormAbout>(about =>
				{
					// The About dialog is closed inside the answer so the click can return; its
					// caption is kept for the assert.
					shown = about.Text;
					about.Close();
				});
				Screens.Click(window.Mdi, "HelpAboutMenu");
				Assert.Equal("About", shown);

				// The WM enum is looked up by name in MDIForm's assembly, and each member's value
				// is sent as a window message through HandleMessage.
				Type messages = typeof(MDIForm).Assembly.GetType("WindowsMessages.WM");
				// ReceiverType starts as not detected; each detection message sets the type paired
				// with it.
				Assert.Equal(RT.RECEIVER_NOT_DETECTED, window.Mdi.ReceiverType);
				foreach (var pair in new[] { Tuple.Create("P300A_DETECTED", RT.RECEIVER_P300A_OEMV), Tuple.Create("P200N_DETECTED", RT.RECEIVER_P200N),
					Tuple.Create("P200NOEMSTAR_DETECTED", RT.RECEIVER_P200NOEMSTAR), Tuple.Create("P300USB_DETECTED", RT.RECEIVER_P300USB),
					Tuple.Create("P300B_DETECTED", RT.RECEIVER_P300B) })
				{
					Message message = Message.Create(window.Mdi.Handle, (int)Enum.Parse(messages, pair.Item1), IntPtr.Zero, IntPtr.Zero);
					window.Mdi.HandleMessage(ref message);
					Assert.Equal(pair.Item2, window.Mdi.ReceiverType);
				}
				Message passthru = Message.Create(window.Mdi.Handle, (int)Enum.Parse(messages, "P300B_PASSTHRUSUCCESS"), IntPtr.Zero, IntPtr.Zero);
				window.Mdi.HandleMessage(ref passthru);
				// The pass-through success message changes ReceiverStatus rather than
				// ReceiverType.
				Assert.Equal(RS.RECEIVER_IN_PASSTHRU, window.Mdi.ReceiverStatus);
			}
		}
	}
}
