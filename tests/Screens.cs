using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Raven.DorsaTro;
using Xunit;

namespace Tests
{
	// Drives DorsaTro's forms as a user does: menu items and controls found by name and clicked,
	// dialogs answered from a timer while they are shown.
	static class Screens
	{
		const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

		public static T Field<T>(object owner, string name)
		{
			return (T)owner.GetType().GetField(name, Private).GetValue(owner);
		}

		public static void Click(object owner, string menuItem)
		{
			Field<MenuItem>(owner, menuItem).PerformClick();
		}

		// Opens the menu, which sets what it enables.
		public static void Popup(object owner, string menu)
		{
			typeof(MenuItem).GetMethod("OnPopup", Private).Invoke(Field<MenuItem>(owner, menu), new object[] { EventArgs.Empty });
		}

		public static T Find<T>(Control parent, string name) where T : Control
		{
			return (T)parent.Controls.Find(name, true).Single();
		}

		public static bool Pump(Func<bool> until, int milliseconds)
		{
			for (int waited = 0; waited < milliseconds && !until(); waited += 20)
			{
				Application.DoEvents();
				Thread.Sleep(20);
			}
			Application.DoEvents();
			return until();
		}

		static readonly System.Collections.Generic.HashSet<Form> answered = new System.Collections.Generic.HashSet<Form>();

		// Answers the next dialog that pick finds in the next 30 seconds, from a timer that runs in
		// the dialog's loop; a message box over it is answered first.
		public static void Answer(Func<Form, bool> pick, Action<Form> answer)
		{
			System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
			int ticks = 0;
			timer.Interval = 100;
			timer.Tick += (sender, e) =>
			{
				Form dialog = Application.OpenForms.Cast<Form>().LastOrDefault(form => form.Visible && !answered.Contains(form));
				if (++ticks == 300)
					timer.Stop();
				else if (dialog != null && pick(dialog))
				{
					timer.Stop();
					answered.Add(dialog);
					answer(dialog);
				}
			};
			timer.Start();
		}

		public static void Answer<T>(Action<T> answer) where T : Form
		{
			Answer(form => form is T, form => answer((T)form));
		}

		public static void Press(Form dialog, string button)
		{
			dialog.Controls.OfType<Button>().First(b => b.Text == button).PerformClick();
		}

		public static void AnswerMessageBox(string button)
		{
			Answer(form => form.GetType().Name == "MessageBoxForm", form => Press(form, button));
		}

		// Mono's file dialogs: the file name box is the combo box that can be typed into.
		public static void AnswerFileDialog(string file)
		{
			Answer(form => form.GetType().Name == "DialogForm", form =>
			{
				form.Controls.OfType<ComboBox>().First(box => box.DropDownStyle != ComboBoxStyle.DropDownList).Text = file;
				form.Controls.OfType<Button>().First(b => b.Text == "Open" || b.Text == "Save").PerformClick();
			});
		}
	}

	// The MDI window of a DorsaTro started in out/; on dispose the shipped Config.xml and the
	// program's start-up state come back, and the sessions saved in Recent go.
	sealed class DorsaTroWindow : IDisposable
	{
		public readonly MDIForm Mdi;
		readonly string config = Path.Combine(Programs.Folder, "Config.xml");
		readonly string recent = Path.Combine(Programs.Folder, "Recent");
		readonly string shippedConfig;

		public DorsaTroWindow()
		{
			Directory.SetCurrentDirectory(Programs.Folder);
			shippedConfig = File.ReadAllText(config);
			Mdi = new MDIForm();
			Mdi.Show();
			Application.DoEvents();
		}

		public MainForm Session
		{
			get { return (MainForm)Mdi.MdiChildren.Last(); }
		}

		public MainForm NewSession()
		{
			Screens.Click(Mdi, "FileNewMenu");
			Application.DoEvents();
			return Session;
		}

		// Starts the program again: its static start-up reads Config.xml anew.
		public static void Restart()
		{
			typeof(MDIForm).TypeInitializer.Invoke(null, null);
		}

		public void Dispose()
		{
			foreach (Form child in Mdi.MdiChildren)
				Screens.Field<ConsoleThread>(child, "consoleThread").Abort();
			Mdi.Dispose();
			File.WriteAllText(config, shippedConfig);
			if (Directory.Exists(recent))
				Directory.Delete(recent, true);
			Restart();
		}
	}

	// A process named DorsaTro, the name that the program's launcher gives it: TortaDex looks for
	// it before it sends its window messages, which go to every top-level window of the display.
	sealed class ProcessNamedDorsaTro : IDisposable
	{
		readonly string folder = Path.Combine(Path.GetTempPath(), "named-" + Guid.NewGuid().ToString("N"));
		readonly Process process;

		public ProcessNamedDorsaTro()
		{
			Directory.CreateDirectory(folder);
			File.Copy("/bin/sleep", Path.Combine(folder, "DorsaTro"));
			Process.Start("chmod", "+x " + Path.Combine(folder, "DorsaTro")).WaitForExit();
			process = Process.Start(Path.Combine(folder, "DorsaTro"), "600");
		}

		public void Dispose()
		{
			process.Kill();
			process.WaitForExit();
			Directory.Delete(folder, true);
		}
	}
}
