/*
 * Tests SolreVan's port manager and port classes in process against a running receiver: querying a
 * unit's identity, logging its session to a file in text and binary modes, reporting a failed
 * read, checking port availability, and saving comm settings as XML. Each test points
 * SERIAL_PORT_DIR for this process at the receiver's folder before a port is made. Reading
 * form.Handle creates the window handle before the form is handed to TComPortDotNet, and the tests
 * wait with Screens.Pump so window messages are processed meanwhile.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using SolreVan;
using TortaDex;
using Xunit;

namespace Tests
{
	// The SolreVan calls that no script makes, against the receiver stand-in.
	public class SolreVanTests
	{
		[Fact]
		public void QueryFillsTheFieldsAndLoggingWritesTheSession()
		{
			// The serial number and firmware version given as options here come back in the fields
			// asserted below; model and bootloader version are the receiver's own.
			using (Receiver receiver = new Receiver(3, 19200, "-n", "SN42", "-w", "4.95"))
			using (Form form = new Form())
			{
				Environment.SetEnvironmentVariable("SERIAL_PORT_DIR", receiver.PortFolder);
				IntPtr handle = form.Handle;
				TLogPortManager manager = new TLogPortManager(new TComPortDotNet(3, 19200, form));

				manager.QueryAndPopulateFields();
				// Pump returns once SerialNumber is set or after 5 seconds, whichever comes first.
				Screens.Pump(() => manager.SerialNumber != null, 5000);
				Assert.Equal("SN42", manager.SerialNumber);
				Assert.Equal("PHOENIX", manager.Model);
				Assert.Equal("4.95", manager.FirmwareVersion);
				Assert.Equal("2.10", manager.BootloaderVersion);

				// FilePath is given with backslashes and FullFileName keeps them, so the assertion
				// below turns them back into slashes to compare.
				manager.FilePath = receiver.PortFolder.Replace('/', '\\');
				manager.Description = "field test";
				manager.BeginLogging();
				Assert.True(manager.Logging);
				Screens.Pump(() => false, 1000);
				manager.StopLogging();
				Assert.False(manager.CommPort.IsOpen);
				string text = File.ReadAllText(manager.FullFileName);
				// The file name joins model, serial number, firmware version and port name after a
				// leading space, e.g. COM3 for port 3.
				Assert.Equal(Path.Combine(receiver.PortFolder, " PHOENIX snSN42 v4.95 COM3.log"), manager.FullFileName.Replace('\\', '/'));
				Assert.Contains("$PSLIR,DBG,LOGDESC,field test\n", text);
				Assert.Contains("$PSLIQ,CCT\n", text);
				Assert.Contains("$PSLIR,EID,PHOENIX,4.95,2.10,1,SN42,OEMV3*", text);

				// Another log in the same folder gets a digit appended: the second log of COM3 is
				// COM30.log and the third COM31.log.
				manager.BinaryMode = true;
				manager.BeginLogging();
				Screens.Pump(() => false, 1000);
				manager.StopLogging();
				string binary = File.ReadAllText(Path.Combine(receiver.PortFolder, " PHOENIX snSN42 v4.95 COM30.log"));
				// Binary mode keeps the receiver's CR LF line ends and the checksum after the
				// asterisk, where text mode ends lines with LF alone.
				Assert.Contains("$PSLIQ,CCT\r\n", binary);
				Assert.Matches(@"SN42,OEMV3\*[0-9A-F]{2}\r\n", binary);

				// Switched to binary while logging, the text so far is kept.
				manager.BinaryMode = false;
				manager.BeginLogging();
				Screens.Pump(() => false, 1000);
				manager.BinaryMode = true;
				manager.StopLogging();
				Assert.Contains("$PSLIQ,CCT\n", File.ReadAllText(Path.Combine(receiver.PortFolder, " PHOENIX snSN42 v4.95 COM31.log")));
			}
		}

		[Fact]
		public void AFailedReadIsReportedAndClosesThePort()
		{
			using (Form form = new Form())
			{
				IntPtr handle = form.Handle;
				Exception failure = null;
				using (Receiver receiver = new Receiver(3, 19200))
				{
					Environment.SetEnvironmentVariable("SERIAL_PORT_DIR", receiver.PortFolder);
					TComPortDotNet port = new TComPortDotNet(3, 19200, form);
					port.OnRxExceptionEvent += (sender, e) => failure = e;
					port.Open();
					// The device goes: its handle no longer reads.
					close((int)Screens.Field<IntPtr>(port, "FHandle"));
					// The read failure comes back through OnRxExceptionEvent, naming the port, and
					// the port is closed by then.
					Assert.True(Screens.Pump(() => failure != null, 3000));
					Assert.Equal("Read error: COM3", failure.Message);
					Assert.False(port.IsOpen);
				}
			}
		}

		/// <summary>
		/// close from the C library, used to shut the port's file descriptor underneath the port
		/// object.
		/// </summary>
		[DllImport("libc")]
		static extern int close(int fd);

		[Fact]
		public void PortAvailabilityAndSettings()
		{
			using (Receiver receiver = new Receiver(3, 19200))
			using (Form form = new Form())
			{
				Environment.SetEnvironmentVariable("SERIAL_PORT_DIR", receiver.PortFolder);
				IntPtr handle = form.Handle;
				// A port may be given by name or by number; port 9 has no device in the folder, so
				// it is absent, while port 3 reads unavailable only while this process holds it
				// open.
				Assert.Equal(PortStatus.available, CommUtils.IsPortAvailable("COM3"));
				Assert.Equal(PortStatus.absent, CommUtils.IsPortAvailable(9));

				TComPortDotNet port = new TComPortDotNet(3, 19200, form);
				port.Open();
				Assert.Equal(PortStatus.unavailable, CommUtils.IsPortAvailable(3));
				port.Close();
				Assert.Equal(PortStatus.available, CommUtils.IsPortAvailable(3));
			}

			// dataBits is never set here and comes back from the XML round trip as 8.
			TCommSettings settings = new TCommSettings();
			settings.SetStandard(4, 57600);
			settings.parity = Parity.even;
			settings.stopBits = TortaDex.StopBits.two;
			MemoryStream stream = new MemoryStream();
			settings.SaveAsXML(stream);
			stream.Position = 0;
			TCommSettings loaded = TCommSettings.LoadFromXML(stream);
			Assert.Equal(new object[] { 4, 57600, Parity.even, 8, TortaDex.StopBits.two },
				new object[] { loaded.port, loaded.baudRate, loaded.parity, loaded.dataBits, loaded.stopBits });
			// Two bytes that make no complete settings document load as null instead of throwing.
			Assert.Null(TCommSettings.LoadFromXML(new MemoryStream(new byte[] { 60, 120 })));
		}
	}
}
