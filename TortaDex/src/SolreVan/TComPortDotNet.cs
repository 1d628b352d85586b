using System;
using System.Text;
using System.Threading; // for sleep
using System.Timers; // for Timer
using System.Runtime.InteropServices; // for Marshal
using System.ComponentModel.Design;
using System.ComponentModel; // ISynchronizeInvoke

namespace SolreVan {
	using TortaDex;
	
	/// <summary>
	/// Provides serial port communication
	/// </summary>
	public class TComPortDotNet : ICommPort	{
		private const int FInBufSize = (0x1000 * 6);
		private const int FOutBufSize = (0x2000);
		private byte[] FInBuf;
		private byte[] FOutBuf;
		private TCommSettings FCommSettings;
		private System.Timers.Timer FReadTimer;
		private StringBuilder FRXStringQueue;
		private bool BinaryMode = false;

		private TOnRxDataDelegate FOnRxDataDelegate;
		
		private delegate void ParamlessDelegate();

		/// <summary>
		/// this object is used to invoke the reading of data asynchronously
		/// </summary>
		private ISynchronizeInvoke FAsyncInvokeObject;

		public event TOnRxDataDelegate OnRxDataEvent {
			add {
				FOnRxDataDelegate += value;
				// starting using events
				if (BinaryMode == false) {
					BinaryMode = true;
					SetUpBinaryAccess();
				}
			}
			remove {
				FOnRxDataDelegate -= value;
			}
		}

		public event TOnRxLineDelegate OnRxLineEvent;
		public event TOnRxExceptionDelegate OnRxExceptionEvent;
		public event TOnTxLineDelegate OnTxLineEvent;
		public event TOnTxDataDelegate OnTxDataEvent;

		private IntPtr FHandle;

		/// <summary>
		/// create port and assign parameters
		/// use comm open funcs to make it active
		/// </summary>
		/// <param name="Port"> 1 (COM1) - 4 (COM4) - os must have com 5 and larger support for larger numbers</param>
		/// <param name="Baud"> 9600- 128k but port and driver mods are necessary to support boosts above 115200</param>
		public TComPortDotNet(int Port, int Baud, ISynchronizeInvoke AsyncInvokeObject) {
			//init members
			FCommSettings = new TCommSettings();
			FCommSettings.SetStandard(Port, Baud);

			FRXStringQueue = new StringBuilder();
			FInBuf = new byte[FInBufSize];
			FOutBuf = new byte[FOutBufSize];
			FReadTimer = new System.Timers.Timer(50);
			FReadTimer.Elapsed += new ElapsedEventHandler(FReadTimer_Elapsed);

			FAsyncInvokeObject = AsyncInvokeObject;

			FHandle = IntPtr.Zero;
		}

		~TComPortDotNet() {
			// close the port
			Close();
			FInBuf = null;
			FOutBuf = null;
		}
		
		// invoke api system calls to setup port
		private void SetupCommState() {

bool SetDefaultTimeouts = true;
			
			Win32Com.DCB dcb = new Win32Com.DCB();
			Win32Com.COMMTIMEOUTS CommTimeouts = new Win32Com.COMMTIMEOUTS();
			
			if (FHandle == IntPtr.Zero) return;

			if (Win32Com.GetCommState(FHandle, ref dcb)) {

				dcb.init((FCommSettings.parity == Parity.odd) || (FCommSettings.parity == Parity.even),
				           false, false, 1, false, true, false, false, 1);

				dcb.BaudRate = FCommSettings.baudRate;
				dcb.ByteSize = 8;
				dcb.Parity = (byte) FCommSettings.parity;
				dcb.StopBits = (byte) FCommSettings.stopBits;
				if (!Win32Com.SetCommState(FHandle, ref dcb)) {
					throw new Exception("SetCommState failed. Errno: " + Marshal.GetLastWin32Error().ToString() + ": " + new System.ComponentModel.Win32Exception().Message);
				}

				
				// assume we are going to poll for data
				// poll once per character at most
				// but never slower than one time per 50 ms
				// and never faster than once per 20 ms
				if (SetDefaultTimeouts) {
					if (Win32Com.GetCommTimeouts(FHandle, out CommTimeouts)) {
						CommTimeouts.ReadIntervalTimeout = UInt32.MaxValue;
						CommTimeouts.ReadTotalTimeoutConstant = 0;
						CommTimeouts.ReadTotalTimeoutMultiplier = 0;
						// compute one character time in ms * 10 for overhead, add 1ms
						CommTimeouts.WriteTotalTimeoutMultiplier = (uint) Math.Floor((1.0/((double) FCommSettings.baudRate)* 10.0 * 1000) + 1);
						CommTimeouts.WriteTotalTimeoutConstant = 10;

						if (!Win32Com.SetCommTimeouts(FHandle, ref CommTimeouts)) {
							throw new Exception("SetCommTimeouts failed. Errno: " + Marshal.GetLastWin32Error().ToString() + ": " + new System.ComponentModel.Win32Exception().Message);
						}

						// calculate read timer
						double iSpeed = (((1.0 / (((double) FCommSettings.baudRate))) * 10.0 * 1000) * 100);
						FReadTimer.Interval = (iSpeed >= 20) ? Math.Floor(iSpeed + 1) : 20.0;
						FReadTimer.Interval = (FReadTimer.Interval > 50) ? 50 : FReadTimer.Interval;
					} else {
						throw new Exception("GetCommTimeouts failed. Errno: " + Marshal.GetLastWin32Error().ToString() + ": " + new Win32Exception().Message);
					}
				}
			} else {
				throw new Exception("GetCommState failed. Errno: " + Marshal.GetLastWin32Error().ToString() + ": " + new System.ComponentModel.Win32Exception().Message);
			}
		}
		
		private void SetUpBinaryAccess() {
		}
		
		/// <summary>
		/// this is intended for use by comm port driver - not for customer application use
		/// checks the port for data at the currenty enumerated rate
		/// </summary>
		private void PollForData() {
			char charToAppend;
			
			byte[] iData;
			UInt32 ReadResult = 0;
			int iIndex = 0;
			if (!IsOpen) {
				return;
			}

			
			if (!Win32Com.ReadFile(FHandle,FInBuf,FInBufSize-1,out ReadResult,IntPtr.Zero)) {
				Close();
				// a throw would go back to the read timer, which drops it
				if (OnRxExceptionEvent != null) {
					OnRxExceptionEvent(this, new Exception("Read error: " + ToString()));
				}
				return;
			}
			        				
			iData = new byte [ReadResult];
			for (iIndex = 0; iIndex < (int) ReadResult; iIndex++) {
				iData[iIndex] = FInBuf[iIndex];
			}
			

			if (FOnRxDataDelegate != null)  {
				try {
					FOnRxDataDelegate(null,iData);
				} catch (Exception E) {
					Console.WriteLine(E.Message + "\r" + E.StackTrace);
				}
			}

			if (OnRxLineEvent != null)  {
				iIndex = 0;
				while (iIndex < ReadResult) {
					
					charToAppend = (char) iData[iIndex++];
					
					if ((charToAppend == '\r') || (charToAppend == '\n')) {
						if (iIndex < ReadResult) {
							// see if next character is a matched pair
							charToAppend = (char) iData[iIndex];
							if ((charToAppend == '\r') || (charToAppend == '\n')) {
								// discard second char
								iIndex++;
							}
						}
						// process line - reset for next line
						if (FRXStringQueue.Length > 0) {
							try {
								OnRxLineEvent(this,FRXStringQueue.ToString());
							} catch (Exception E) {
								Console.WriteLine(E.Message + "\r" + E.StackTrace);
							}
							// remove contents
							FRXStringQueue.Remove(0,FRXStringQueue.Length);

						}
					} else {
						// add to buffer
						if (charToAppend == (char) (0x7F)) {
							charToAppend = '~';
						}
						// nonprintables are to be stored as their ascii cap -32
						// normally for non printables doing this to only the first character will cause problems, 
						// but since cr and lf are fully supported we are free to establish a printable set between 
						if (charToAppend < (char) (0x20)) {
							charToAppend = (char) (charToAppend + 32);
						}
						FRXStringQueue.Append(charToAppend);
					}
				}
			}
			
			iData = null;
		}

		/// <summary>
		/// handles timed calls to PollForData - this is a thread save process
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void FReadTimer_Elapsed(object sender, ElapsedEventArgs e) {
			if (FAsyncInvokeObject != null) {
				FAsyncInvokeObject.Invoke(new ParamlessDelegate(PollForData),null);
			} 
		}

		public bool IsOpen {
			get {
				return (FHandle != IntPtr.Zero);
			}
		}

		/// <summary>
		///  will open the a port using the params passed to the constructor
		///  only oens the port if it is not already open
		/// </summary>
		public void Open() {
			string FName;

int Port = FCommSettings.port;
FReadTimer.Enabled = false;

			if (!IsOpen) {
				if (CommUtils.IsPortAvailable(FCommSettings.port) != PortStatus.available) {
					throw new CommPortException("Port: " + FCommSettings.port.ToString() + " not available");
				}
FName = (Port < 9) ? CommUtils.PortName(Port) : CommUtils.AltPortName(Port);
				
				FHandle = Win32Com.CreateFile(FName,
				                              0xc0000000,
				                              0,
				                              IntPtr.Zero,
				                              (uint) Win32Com.FileOpenModes.OPEN_EXISTING,
				                              (uint) Win32Com.FileAttribute.FILE_ATTRIBUTE_NORMAL,
				                              IntPtr.Zero);
			
				if (FHandle == new IntPtr(-1)) {
					FHandle = IntPtr.Zero;
					throw new CommPortException("Port: " + FCommSettings.port.ToString() + " not available");
				}
				
				SetupCommState();
				Thread.Sleep(50);
				if (!Win32Com.SetupComm(FHandle,FInBufSize,FOutBufSize)) throw new Exception("Bad queue settings");
				Win32Com.PurgeComm(FHandle,15);

			} else {
				SetupCommState();
			}
			
			if (IsOpen) {
				// start the asynchronous reader
				FReadTimer.Enabled = true;
			}
		}

		/// <summary>
		/// setup port then open port
		/// </summary>
		/// <param name="Port"></param>
		/// <param name="Baud"></param>
		public void Open(int Port, int Baud) {
			FCommSettings.port = Port;
			FCommSettings.baudRate = Baud;
			Open();
		}

		/// <summary>
		/// only closes the port if it is open
		/// </summary>
		public void Close() {
			IntPtr handlebackup = FHandle;
			FReadTimer.Enabled = false;
			if (FHandle != IntPtr.Zero)
				// attempt again if this fails..
				if (!Win32Com.CloseHandle(FHandle)) {
					Console.WriteLine("CloseHandle failed. Errno: " + Marshal.GetLastWin32Error().ToString() + ": " + new System.ComponentModel.Win32Exception().Message);
					for (int i=0;i<5;i++) {
						if (Win32Com.CloseHandle(handlebackup)) {
							break;
						}
					}
				}
			FHandle = IntPtr.Zero;
			Thread.Sleep(150);
		}

		/// <summary>
		/// sends a string to the port unbuffered ( it is just written to the com port buffer)
		/// </summary>
		/// <param name="s"></param>
		public void SendString(string s) {
			if (IsOpen) {
				UInt32 ResultLength;
				byte[] dataToSend = new byte [s.Length];
				for (int i=0;i<s.Length;i++) dataToSend[i] = (byte) s[i];
				bool written = Win32Com.WriteFile(FHandle, dataToSend, (UInt32)s.Length, out ResultLength,IntPtr.Zero);
				if (written && OnTxLineEvent != null)  {
					try {
						OnTxLineEvent(this,s.Trim());
					} catch {
					}
				}
			}
		}
		
		/// <summary>
		/// sends a string with line feed carriage return attached to the end
		/// </summary>
		/// <param name="s"></param>
		public void SendStringCRLF(string s) {
			if (IsOpen) {
				SendString(s + "\r\n");
			}
		}
		
		/// <summary>
		/// some commands only need carriage returns
		/// typically more consistent with prompt based embedded ciis
		/// </summary>
		/// <param name="s"></param>
		public void SendStringCR(string s) {
			if (IsOpen) {
				SendString(s + "\r");
			}
		}
		
		public void SendData(byte[] data) {
			throw new Exception("Not Implemented");
		}


		public ICommSettings Settings {
			get {
				return FCommSettings;
			}
			set {
				if (value != null) {
					FCommSettings = value as TCommSettings;
				}
			}
		}

		/// <summary>
		/// port status determined by attempting to open the port
		/// </summary>
		/// <returns></returns>
		public PortStatus Available() {
			if (FHandle == IntPtr.Zero) 
				return CommUtils.IsPortAvailable(FCommSettings.port);
			else // port is open and is therefore is available 
				return PortStatus.available;
		}

		/// <summary>
		/// returns port name as known to comm library
		/// </summary>
		public override string ToString() {
			return CommUtils.PortName(FCommSettings.port);
		}
	}
}
