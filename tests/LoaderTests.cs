/*
 * Runs RPR410Loader.exe as a separate process through Programs.Run with a Receiver's folder, then
 * checks the exit code, the standard output and error text, and the Receiver's Log. Each test
 * creates its Receiver on a port and baud, sometimes with options that set its serial number or
 * loaded file versions. It then passes matching -port and baud arguments, or lets the loader
 * search. Failing cases check their exit codes, for example 11 for a missing authorization code
 * and 16 for a missing download file.
 */
using System;
using System.IO;
using Xunit;

namespace Tests
{
	// RPR410Loader.exe run as its users run it, against the receiver stand-in.
	public class LoaderTests
	{
		const string Loader = "RPR410Loader.exe";

		static Result Run(Receiver receiver, params string[] arguments)
		{
			// The receiver's folder is passed so the loader process reaches the same ports; Result
			// carries ExitCode, Output and Errors.
			return Programs.Run(receiver.PortFolder, Loader, arguments);
		}

		[Fact]
		public void HelpDetailsAndUnknownCommands()
		{
			using (Receiver receiver = new Receiver(3, 9600))
			{
				Result help = Run(receiver, "-help");
				Assert.Equal(0, help.ExitCode);
				Assert.Contains("Support DLL - 4.3.2.0", help.Output);
				Assert.Contains("HELP COMMAND LIST", help.Output);

				Result details = Run(receiver, "-details", "codefile");
				Assert.Contains("CODEFILE DETAILS", details.Output);
				Assert.Contains("-codefile <FILENAME>", details.Output);
				// -details prints only the named command's details, without the general help list.
				Assert.DoesNotContain("HELP COMMAND LIST", details.Output);

				Result unknown = Run(receiver, "-port", "3", "-frobnicate");
				Assert.Contains("Error:  The argument \"-frobnicate\" does not contain a valid command.", unknown.Output);
				Assert.Contains("HELP COMMAND LIST", unknown.Output);

				Result incomplete = Run(receiver, "-serialnumber", "-port");
				Assert.Contains("Error:  The command line contained an incomplete \"-port\" command.", incomplete.Output);
				Assert.Contains("PORT DETAILS", incomplete.Output);
				// With an incomplete command nothing reaches the receiver, so its log has no
				// "took: unlogall".
				Assert.DoesNotContain("took: unlogall", receiver.Log);
			}
		}

		[Fact]
		public void AutoBaudFindsTheReceiversBaud()
		{
			using (Receiver receiver = new Receiver(3, 57600))
			{
				// The given 115200 is wrong for this receiver, so autobaud has to find its 57600.
				// Progress-bar text goes to the error stream.
				Result result = Run(receiver, "-port", "3", "-connectionbaud", "115200", "-autobaud", "-progressbar");
				Assert.Equal(0, result.ExitCode);
				Assert.Contains("Message:  Found port baud rate of 57600.", result.Output);
				Assert.Contains("Connection Baud:  57600", result.Output);
				Assert.Contains("Progress Bar Max:", result.Errors);
			}
		}

		[Fact]
		public void AutoDetectFindsThePortAndBaud()
		{
			using (Receiver receiver = new Receiver(4, 57600))
			{
				// No -port or baud is given, so autodetect has to search the ports; it finds port
				// 4 at 57600.
				Result result = Run(receiver, "-autodetect");
				Assert.Equal(0, result.ExitCode);
				Assert.Contains("Port:             4", result.Output);
				Assert.Contains("Connection Baud:  57600", result.Output);
			}
		}

		[Fact]
		public void SerialNumberAndVersion()
		{
			// -n sets the serial number the receiver reports, and each -f adds a name=version pair
			// that -version lists.
			using (Receiver receiver = new Receiver(2, 19200, "-n", "SN4711", "-f", "APP=1.2", "-f", "BOOT=2.0"))
			{
				Result serial = Run(receiver, "-port", "2", "-connectionbaud", "19200", "-serialnumber");
				Assert.Equal(0, serial.ExitCode);
				Assert.Contains("Serial Number:    SN4711", serial.Output);

				Result version = Run(receiver, "-port", "2", "-connectionbaud", "19200", "-version");
				Assert.Equal(0, version.ExitCode);
				Assert.Contains("Version:          PHOENIX, 4.90", version.Output);
				Assert.Contains("Version:          APP, 1.2", version.Output);
				Assert.Contains("Version:          BOOT, 2.0", version.Output);
			}
		}

		[Fact]
		public void CodeFileFindsTheReceiversCode()
		{
			using (Receiver receiver = new Receiver(1, 57600, "-n", "SN200"))
			{
				string codes = Path.Combine(receiver.PortFolder, "codes.txt");
				// Each line holds a serial number, a field, then the code; the line for SN200
				// supplies the code.
				File.WriteAllText(codes, "SN100 a 1111,2222,3333,4444,5555,OTHER\nSN200 b 0123,4567,89AB,CDEF,0123,W1234\n");

				Result found = Run(receiver, "-port", "1", "-codefile", codes);
				Assert.Equal(0, found.ExitCode);
				Assert.Contains("Authorization:    0123,4567,89AB,CDEF,0123,W1234", found.Output);

				// Without a line for SN200 the loader exits with 11.
				File.WriteAllText(codes, "SN100 a 1111,2222,3333,4444,5555,OTHER\n");
				Result missing = Run(receiver, "-port", "1", "-codefile", codes);
				Assert.Equal(11, missing.ExitCode);
				Assert.Contains("Error:  Authorization code was not found in the file.", missing.Output);
			}
		}

		[Fact]
		public void AuthorizeSendsTheCode()
		{
			using (Receiver receiver = new Receiver(1, 57600))
			{
				// "12 34" is not in the comma-separated form, so it is refused with exit 15. A
				// valid code is logged with its commas turned into spaces.
				Result refused = Run(receiver, "-port", "1", "-authcode", "12 34", "-authorize");
				Assert.Equal(15, refused.ExitCode);
				Assert.Contains("Error:  The authorization code contained invalid text \"12 34\".", refused.Output);

				Result sent = Run(receiver, "-port", "1", "-authcode", "ABCD,EF01,2345,6789,ABCD,X99", "-authorize");
				Assert.Equal(0, sent.ExitCode);
				Assert.Contains("authorization code: ABCD EF01 2345 6789 ABCD X99", receiver.Log);
			}
		}

		[Fact]
		public void DownloadFileSendsTheFile()
		{
			using (Receiver receiver = new Receiver(5, 19200))
			{
				byte[] image = new byte[700];
				// A fixed seed gives the same 700 bytes on every run. The receiver writes what it
				// took to COM5.image.bin, which must match byte for byte.
				new Random(5).NextBytes(image);
				string file = Path.Combine(receiver.PortFolder, "image.bin");
				File.WriteAllBytes(file, image);

				Result result = Run(receiver, "-port", "5", "-connectionbaud", "19200", "-downloadbaud", "57600",
					"-downloadfile", file, "-progressbar");
				Assert.Equal(0, result.ExitCode);
				Assert.Contains("Message:  The receiver took 700 bytes", result.Output);
				Assert.Contains("Progress Bar Max:  3", result.Errors);
				// The transfer runs at -downloadbaud 57600, not at the 19200 connection baud.
				Assert.Contains("loader link, now at 57600 baud", receiver.Log);
				Assert.Equal(image, File.ReadAllBytes(Path.Combine(receiver.PortFolder, "COM5.image.bin")));

				Result missing = Run(receiver, "-port", "5", "-downloadfile", "nothing.bin");
				Assert.Equal(16, missing.ExitCode);
				Assert.Contains("Error:  The file \"nothing.bin\" is not available for download.", missing.Output);
			}
		}

		[Fact]
		public void InstallListSkipsTheVersionsAlreadyLoaded()
		{
			using (Receiver receiver = new Receiver(6, 57600, "-f", "APP=1.2", "-f", "BOOT=2.0"))
			{
				string folder = receiver.PortFolder;
				File.WriteAllBytes(Path.Combine(folder, "app.bin"), new byte[] { 1, 2, 3 });
				File.WriteAllBytes(Path.Combine(folder, "boot.bin"), new byte[] { 4, 5, 6, 7 });
				string list = Path.Combine(folder, "list.xml");
				// The receiver reports APP 1.2 and BOOT 2.0. The list names APP 1.2, which is
				// skipped, and BOOT 2.1, which is sent as 4 bytes at the list application's 38400
				// download baud.
				File.WriteAllText(list, "<InstallList><Product enabled=\"true\"><Name>Phoenix 300A</Name>"
					+ "<Application><Name>Loader</Name><Location>RPR410Loader.exe</Location><Parameters>-downloadbaud 38400</Parameters>"
					+ "<NoMessages>false</NoMessages><ProgressBar>true</ProgressBar></Application>"
					+ ListedFile(folder, "APP", "1.2", "app.bin") + ListedFile(folder, "BOOT", "2.1", "boot.bin")
					+ "</Product></InstallList>");

				Result result = Run(receiver, "-port", "6", "-installlist", list);
				Assert.Equal(0, result.ExitCode);
				Assert.Contains("Message:  The file \"APP\", version \"1.2\", is already loaded.", result.Output);
				Assert.Contains("loader took \"boot.bin\": 4 bytes", receiver.Log);
				Assert.Contains("loader link, now at 38400 baud", receiver.Log);
				Assert.DoesNotContain("app.bin", receiver.Log);
			}
		}

		static string ListedFile(string folder, string name, string version, string location)
		{
			// Each location is joined with folder, so it points at the file the test wrote into
			// the receiver's folder.
			return "<File><Name>" + name + "</Name><Variation><Version>" + version + "</Version><Location>"
				+ Path.Combine(folder, location) + "</Location></Variation></File>";
		}

		[Fact]
		public void SaveThenLoadKeepsThePortData()
		{
			using (Receiver receiver = new Receiver(7, 38400, "-n", "SN77"))
			{
				string file = Path.Combine(receiver.PortFolder, "port.xml");
				// -save writes the port data to port.xml. -load then needs no -port or baud
				// arguments to reach the receiver, and loading a missing file gives exit 12.
				Assert.Equal(0, Run(receiver, "-port", "7", "-connectionbaud", "38400", "-downloadbaud", "57600", "-save", file).ExitCode);

				Result loaded = Run(receiver, "-load", file, "-serialnumber");
				Assert.Equal(0, loaded.ExitCode);
				Assert.Contains("Download Baud:    57600", loaded.Output);
				Assert.Contains("Serial Number:    SN77", loaded.Output);

				Assert.Equal(12, Run(receiver, "-load", Path.Combine(receiver.PortFolder, "none.xml")).ExitCode);
			}
		}

		[Fact]
		public void APortWithNoReceiverFails()
		{
			using (Receiver receiver = new Receiver(1, 9600))
			{
				// The receiver is on port 1, so port 8 cannot be opened and the run exits non-zero
				// with both errors.
				Result result = Run(receiver, "-port", "8", "-serialnumber");
				Assert.NotEqual(0, result.ExitCode);
				Assert.Contains("Error:  Could not open COM port, error#=2.", result.Output);
				Assert.Contains("Error:  Please verify that the COM port settings are correct.", result.Output);
			}
		}
	}
}
