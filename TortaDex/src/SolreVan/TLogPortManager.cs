using System;
using System.Text;
using System.Threading;
using System.Collections;
using System.Windows.Forms;
using TortaDex;

namespace SolreVan
{
	public class TLogPortManager
	{
		#region Event handler stuff
		private TOnNotifyDelegate FOnLogPortInfoChange;
		public event TOnNotifyDelegate OnLogPortInfoChange
		{
			add 
			{
				TOnNotifyDelegate current;
				do
				{
					current = FOnLogPortInfoChange;
				} while (current != Interlocked.CompareExchange(ref this.FOnLogPortInfoChange, current + value, current));
			}
			remove 
			{
				TOnNotifyDelegate current;
				do
				{
					current = FOnLogPortInfoChange;
				} while (current != Interlocked.CompareExchange(ref this.FOnLogPortInfoChange, current - value, current));
			}
		}
		#endregion

		#region Member variables

		private System.Timers.Timer          FTimer;
		private TComPortLogger    FLogger;
		private ICommPort    FCommPort;

		private string       FModel;
		private string       FFirmwareVersion;
		private string       FSerialNumber;
		private string       FBootloaderVersion;
		private string       FDescription;
		private string       FFilePath;
		private string       FEngine;
		private int[]        FBaudRates = {19200, 9600, 4800, 38400, 115200, 2400, 57600};
		private int          FBaudRateIndex = 0;

		private ProcessState FState = ProcessState.psNone;

		private bool         FAutoBaudSuccess = true;
		private bool         FWelterexPassthruSuccess = true;
		private bool         FManualFieldUpdate = false;
		private int          FRetry = 0;

		private ArrayList    local_config;
		private bool         local_enabled;
		private bool         local_append;

		#endregion
		#region Private stuff
		private enum AutoBaudEvent
		{
			abEventNone,
			abEventStart,
			abEventPass,
			abEventFail
		}
		private enum WelterexPassthruEvent
		{
			npEventNone,
			npEventStart,
			npEventCheckResponse,
			npEventPass,
			npEventFail
		}

		private enum ProcessState 
		{
			psNone = -1,
			psQueryID = 0,
			psAutoBaud,
			psWelterexPassthru
		}
		#endregion

		/// <summary>
		/// Constructor - requires all arguments for construction
		/// </summary>
		public TLogPortManager(ICommPort ACommPort) 
		{
			if (ACommPort is null)
			{
				throw new Exception("Comm Port cannot be null");
			}

			FCommPort = ACommPort;

			FLogger = new TComPortLogger(FCommPort);
			FTimer  = new System.Timers.Timer(1000);
			FTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.Timer_ElapsedEventHandler);

			local_enabled = false;
			local_append = false;
			local_config = new ArrayList();

        }

		/// <summary>
		/// Destructor
		/// </summary>
		~TLogPortManager()
		{
            if (FCommPort != null)
            {
                // close the comm port
                try
                {
                    FCommPort.Close();

                    // stop logging
                    FLogger.StopLogging();
                    FLogger = null;

                    // stop the timer
                    FTimer.Enabled = false;
                    FTimer = null;
                }
                catch{};

                FCommPort = null;
            }
		}

		/// <summary>
		/// Gets the CommPort as an interface.
		/// </summary>
		public ICommPort CommPort
		{
			get { return FCommPort; }
		}

		/// <summary>
		/// Gets/Sets if logging should happen in Binary
		/// </summary>
		public bool BinaryMode
		{
			get 
			{
				return FLogger.BinaryMode;
			}
			set 
			{
				FLogger.BinaryMode = value;
			}
		}
		/// <summary>
		/// Interrogates the device that is connected thru this port for
		/// EID and RID, and fills in the local fields.
		/// </summary>
		public void QueryAndPopulateFields()
		{
			// Wack the comm port event to redirect, and
			// set up our in progress variables.
			FCommPort.OnRxLineEvent -= new TOnRxLineDelegate(this.CommPort_OnRxLine);
			FCommPort.OnRxLineEvent += new TOnRxLineDelegate(this.CommPort_OnRxLine);
			FState = ProcessState.psQueryID;
			FTimer.Enabled = true;

			SendPSLIQRID();
		}

		/// <summary>
		/// Performs autobaud.
		/// </summary>
		public void AutoBaud()
		{
			if (FState != ProcessState.psNone)
			{
				throw new Exception("Port Manager is Busy: " + FState.ToString());
			}

			ProcessAutoBaudEvent(AutoBaudEvent.abEventStart);
		}

        /// <summary>
        /// Notifies the loader process that the pass-thru succeeded
        /// </summary>
        public void WelterexPassthruSuccess()
        {
            SendMessageUtils.SendMsgToProcess("DorsaTro", WindowsMessages.WM.P300B_PASSTHRUSUCCESS, false);
        }

		/// <summary>
		/// Performs a pass-thru of post-loading check
		/// </summary>
		public void WelterexPassthru()
		{
			if (FState != ProcessState.psNone)
			{
				throw new Exception("Port Manager is Busy: " + FState.ToString());
			}

			ProcessWelterexPassthruEvent(WelterexPassthruEvent.npEventStart);
		}

		/// <summary>
		/// Returns if the last autobaud attempt was successful
		/// </summary>
		public bool AutoBaudSuccess
		{
			get { return FAutoBaudSuccess; }
		}

		/// <summary>
		/// Returns if the last welterex passthru attempt was successful
		/// </summary>
		public bool WelterexPassthruSucceeded
		{
			get { return FWelterexPassthruSuccess; }
		}

		/// <summary>
		/// Starts logging data to a file named from the stored fields
		/// </summary>
		public void BeginLogging()
		{
			FLogger.LogFileName = GetFullFileName();

			// Stop logging first just in case
			FLogger.StopLogging();

			FLogger.StartLogging();

			// if we're writing to a file, write the description in there
			FLogger.InsertMessage("$PSLIR,DBG,LOGDESC," + this.Description);

			FCommPort.Open();

			if (FCommPort.IsOpen)
			{
				SendPSLIQRID();

				FCommPort.SendStringCRLF("$PSLIQ,PAR");

				FCommPort.SendStringCRLF("$PSLIQ,CCT");
				FCommPort.SendStringCRLF("$PSLIQ,AUT");
			}
			else
			{
				StopLogging();
				throw new Exception("Unable to open " + FCommPort.ToString());
			}
		}


		/// <summary>
		/// Terminates logging
		/// </summary>
		public void StopLogging()
		{
			FLogger.StopLogging();
			FCommPort.Close();
		}

		/// <summary>
		/// Gets if the underlying comm port is currently logging
		/// </summary>
		public bool Logging
		{
			get { return FLogger.Logging; }
		}
		/// <summary>
		/// Pauses the logging mechanism
		/// </summary>
		public void Pause()
		{
			FLogger.Pause();
		}


		/// <summary>
		/// Resumes logging
		/// </summary>
		public void Resume()
		{
			FLogger.Resume();
		}

		/// <summary>
		/// The baud rate of the underlying commport
		/// </summary>
		public int BaudRate
		{
			get { return (FCommPort.Settings as TCommSettings).baudRate; }
			set 
			{ 
				(FCommPort.Settings as TCommSettings).baudRate = value;
			}
		}

		/// <summary>
		/// The number of stop bits on the underlying commport
		/// </summary>
		public int StopBits
		{
			get 
			{
				return (FCommPort.Settings as TCommSettings).stopBits == TortaDex.StopBits.one ? 1 : 2;
			}
			set 
			{
				(FCommPort.Settings as TCommSettings).stopBits = (value == 1) ? TortaDex.StopBits.one : TortaDex.StopBits.two; 
			}
		}
		/// <summary>
		/// Where log files are generated.
		/// </summary>
		public string FilePath
		{
			get { return FFilePath; }
			set 
			{ 
				if (FFilePath != value)
				{
					FFilePath = TUtilities.CleanupStringForIoAccess(value);

					NotifyOfChange();
				}
			}
		}

		/// <summary>
		/// Generates the complete file name for the Comm port.
		/// </summary>
		public string FullFileName
		{
			get { return GetFullFileName(); }
		}

		/// <summary>
		/// Generates the complete file name for the Comm port.
		/// </summary>
		private string GetFullFileName()
		{
			StringBuilder sb = new StringBuilder(100);

			sb.Append(this.FilePath);
			sb.Append(@"\");

			sb.Append(this.GetFileName());

			return sb.ToString();
		}

		/// <summary>
		/// Generates just the file name from the stored fields
		/// </summary>
		private string GetFileName()
		{
			StringBuilder structName = new StringBuilder(100);

            structName.Append(" " + Model + " sn" + SerialNumber + " v" + FirmwareVersion + " " + FCommPort.ToString() + ".log");

			return structName.ToString();
		}

		#region Public Properties
		/// <summary>
		/// Model of the detected unit, as reported in the info query
		/// </summary>
		public string Model
		{
			get { return FModel; }
			set
			{
				if (FModel != value)
				{
					FModel = value;
					NotifyOfChange();
				}
			}
		}

		/// <summary>
		/// Firmware Version of the detected unit, as reported in the info query
		/// </summary>
		public string FirmwareVersion
		{
			get { return FFirmwareVersion; }
			set
			{ 
				if (FFirmwareVersion != value)
				{
					FFirmwareVersion = value;
					NotifyOfChange();
				}
			}
		}

		/// <summary>
		/// Serial number of the detected unit, as reported in the info query
		/// </summary>
		public string SerialNumber
		{
			get { return FSerialNumber; }
			set
			{
				if (FSerialNumber != value)
				{
					FSerialNumber = value;
					NotifyOfChange();
				}
			}
		}

		/// <summary>
		/// Bootloader version of the detected unit, as reported in the info query
		/// </summary>
		public string BootloaderVersion
		{
			get { return FBootloaderVersion; }
			set
			{
				if (FBootloaderVersion != value)
				{
					FBootloaderVersion = value;
					NotifyOfChange();
				}
			}
		}

		/// <summary>
		/// Log file description
		/// </summary>
		public string Description
		{
			get { return FDescription; }
			set 
			{ 
				if (FDescription != value)
				{
					FDescription = value;
					NotifyOfChange();
				}
			}
		}
		/// <summary>
		/// Allows the host code to manually update this record.
		/// </summary>
		public bool ManualFieldUpdate
		{
			get { return FManualFieldUpdate; }
			set { FManualFieldUpdate = value; }
		}

		/// <summary>
		/// Set of LocalConfig Options to use on connect.
		/// </summary>
		public System.Collections.ArrayList LocalConfigItems
		{
			get { return this.local_config; }
			set { this.local_config = value; }
		}

		public bool LocalConfigEnabled
		{
			get { return this.local_enabled; }
			set { this.local_enabled = value; }
		}
		public bool LocalConfigAppend
		{
			get { return this.local_append; }
			set { this.local_append = value; }
		}
		#endregion

		/// <summary>
		/// Sends RID query to the unit
		/// </summary>
		private void SendPSLIQRID()
		{
			if (!FCommPort.IsOpen)
			{
				FCommPort.Open();
			}

            FCommPort.SendStringCRLF("$PSLIQ,EID");
            FCommPort.SendStringCRLF("$PSLIQ,EID");
            FCommPort.SendStringCRLF("$PSLIQ,RID");
            FCommPort.SendStringCRLF("$PSLIQ,RID");

			FCommPort.SendStringCRLF("LOG VERSIONA");	// Need to send this just in case Raven, OEMVxx or OEM6 is connected
		}

		private void SendNOVPASSTHRU3()
		{
			if (!FCommPort.IsOpen)
			{
				FCommPort.Open();
			}

			FCommPort.SendStringCRLF("$PSLIS,NOVPASSTHRU3");	// Would work with an OEMVxx
			FCommPort.SendStringCRLF("$PSLIS,NOVPASSTHRU3");	// Would work with an OEMVxx
			FCommPort.SendStringCRLF("$PSLIS,NOVPASSTHRU3");	// Would work with an OEMVxx
		}

		private void SendLOGVERSION()
		{
			if (!FCommPort.IsOpen)
			{
				FCommPort.Open();
			}

			FCommPort.SendStringCRLF("LOG VERSIONA");	// Need to send this just in case Raven, OEMVxx or OEM6 (max baud rate) is connected
			FCommPort.SendStringCRLF("LOG VERSIONA");	// Need to send this just in case Raven, OEMVxx or OEM6 (max baud rate) is connected
			FCommPort.SendStringCRLF("LOG VERSIONA");	// Need to send this just in case Raven, OEMVxx or OEM6 (max baud rate) is connected
		} 

		private void NotifyOfChange()
		{
			if (FOnLogPortInfoChange != null)
			{
				try
				{
					FOnLogPortInfoChange(this);
				}
					
				catch (Exception e)
				{
					MessageBox.Show(e.Message + "\r" + e.StackTrace, "NotifyOfChange exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
				};
			}
		}

		/// <summary>
		/// Handles all of the events that can happen during the autobaud
		/// </summary>
		private void ProcessAutoBaudEvent(AutoBaudEvent AEvent)
		{
			// Disable timer just in case, as most paths don't want the timer enabled.
			FTimer.Enabled = false;

			switch(AEvent)
			{
				case AutoBaudEvent.abEventStart:
					// Set up our response, in progress fields
					FCommPort.OnRxLineEvent -= new TOnRxLineDelegate(this.CommPort_OnRxLine);
					FCommPort.OnRxLineEvent += new TOnRxLineDelegate(this.CommPort_OnRxLine);
					FState = ProcessState.psAutoBaud;
					FBaudRateIndex = -1;
					FRetry = 0;

					// Now enable the timer
					FTimer.Enabled = true;

					this.SendPSLIQRID();

					break;

				case AutoBaudEvent.abEventFail:
					if (FRetry == 0)
					{
						FRetry++;
						this.SendPSLIQRID();

						FTimer.Enabled = true;
					}
					else
					{
						FBaudRateIndex++;
						if (FBaudRateIndex < FBaudRates.Length )
						{
							this.BaudRate = FBaudRates[FBaudRateIndex];
							FCommPort.Open();
							this.SendPSLIQRID();

							FTimer.Enabled = true;
							FRetry = 0;
						}
						else
						{
							Console.WriteLine("Autobaud failure");
							FState = ProcessState.psNone;
							FAutoBaudSuccess = false;
							this.NotifyOfChange();
						}
					}
					break;

				case AutoBaudEvent.abEventNone:
				case AutoBaudEvent.abEventPass:
					FAutoBaudSuccess = true;
					FState = ProcessState.psNone;
					this.NotifyOfChange();
					break;

			}
			
		}

		/// <summary>
		/// Handles all of the events that can happen during the welterex passthru
		/// </summary>
		private void ProcessWelterexPassthruEvent(WelterexPassthruEvent NEvent)
		{
			// Disable timer just in case, as most paths don't want the timer enabled.
			FTimer.Enabled = false;

			switch(NEvent)
			{
				case WelterexPassthruEvent.npEventStart:
					// Set up our response, in progress fields
					FCommPort.OnRxLineEvent -= new TOnRxLineDelegate(this.CommPort_OnRxLine);
					FCommPort.OnRxLineEvent += new TOnRxLineDelegate(this.CommPort_OnRxLine);
					FState = ProcessState.psWelterexPassthru;
					FBaudRateIndex = -1;
					FRetry = 0;

					// Now enable the timer
					FTimer.Enabled = true;
					SendNOVPASSTHRU3();
					break;

				case WelterexPassthruEvent.npEventCheckResponse:
					FCommPort.OnRxLineEvent -= new TOnRxLineDelegate(this.CommPort_OnRxLine);
					FCommPort.OnRxLineEvent += new TOnRxLineDelegate(this.CommPort_OnRxLine);
					FState = ProcessState.psWelterexPassthru;
					BaudRate = 9600;
					FCommPort.Open();
					FTimer.Enabled = true;
					SendLOGVERSION();
					break;

				case WelterexPassthruEvent.npEventFail:
					if (FRetry == 0)
					{
						FRetry++;
						SendPSLIQRID();

						FTimer.Enabled = true;
					}
					else
					{
						Console.WriteLine("Welterex Passthru failure");
						FState = ProcessState.psNone;
						FWelterexPassthruSuccess = false;
						this.NotifyOfChange();
					}
					break;

				case WelterexPassthruEvent.npEventNone:
				case WelterexPassthruEvent.npEventPass:
					FWelterexPassthruSuccess = true;
					FState = ProcessState.psNone;
					this.NotifyOfChange();
					break;
			}
			
		}

		private void Timer_ElapsedEventHandler(object sender, System.Timers.ElapsedEventArgs eventArgs)
		{
			switch (FState)
			{
				case ProcessState.psAutoBaud:
					Console.WriteLine("Autobaud timeout");
					ProcessAutoBaudEvent(AutoBaudEvent.abEventFail);
					break;

				case ProcessState.psWelterexPassthru:
					Console.WriteLine("Passthru timeout");
					ProcessWelterexPassthruEvent(WelterexPassthruEvent.npEventFail);
					break;

				case ProcessState.psQueryID:
					FState = ProcessState.psNone;
					FTimer.Enabled = false;
					Console.WriteLine("No response to RID query from device");
					break;

				case ProcessState.psNone:
					FTimer.Enabled = false;
					break;
			}
		}


		/// <summary>
		/// Receives lines off of the commport, which are parsed in an attempt to
		/// determine the various processing events based on the state.  This is
		/// whack because the intent was to capture autobaud events, which came 
		/// asynchronously, but the ENU Get Info didn't, so we had to wack the
		/// commport event listener to catch it. 
		/// </summary>
		private void CommPort_OnRxLine( object sender, string msg )
		{
			string[] tokens = msg.Split(new char[] {',', '*', ';'});
			switch (FState)
			{
				case ProcessState.psQueryID:
					if ((tokens.Length > 6) &&
						((String.Compare(tokens[1], "EID", true) == 0) ||
						 (String.Compare(tokens[1], "RID", true) == 0)))
					{
						FModel = tokens[2];
						FFirmwareVersion = tokens[3];
						FBootloaderVersion = tokens[4];
						FSerialNumber = tokens[6];

						// If an RID is sent it doesn't send an EID
						if ((tokens.Length > 7) &&
							(0 == String.Compare(tokens[1], "EID", true)))
						{
							FEngine = tokens[7];
						}
						else
						{
							// Guessing time
							if (FFirmwareVersion[0] == '3')
							{
								FEngine = "OEM6";
							}
							else
							{
								FEngine = "";
							}
						}
						FState = ProcessState.psNone;
						FTimer.Enabled = false;

						WindowsMessages.WM eventID;
						if (String.Compare(FEngine, "OEMV3", true) == 0)
						{
							eventID = WindowsMessages.WM.P300B_DETECTED;
						}
						else if (String.Compare(FEngine, "OEMV1", true) == 0)
						{
							eventID = WindowsMessages.WM.P200N_DETECTED;
						}
						else if (String.Compare(FEngine, "OEM6", true) == 0)
						{
							eventID = WindowsMessages.WM.P300USB_DETECTED;
						}
						else if (String.Compare(FEngine, "OEMSTAR", true) == 0)
						{
							eventID = WindowsMessages.WM.P200NOEMSTAR_DETECTED;
						}
						else if (String.Compare(FEngine, "OEMV", true) == 0)
						{
							eventID = WindowsMessages.WM.P300B_DETECTED;
						}
						else
						{
							eventID = WindowsMessages.WM.P300B_DETECTED;
						}

						SendMessageUtils.SendMsgToProcess("DorsaTro", eventID, true);

						NotifyOfChange();
					}
					else if ((tokens.Length > 24) &&
						(String.Compare(tokens[21], "\"410\"", true) == 0))
					{
						// This is a unit running prior to v4.90
						FModel = tokens[2];
						FFirmwareVersion = tokens[23];
						FSerialNumber = tokens[13];

						FState = ProcessState.psNone;
						FTimer.Enabled = false;
						SendMessageUtils.SendMsgToProcess("DorsaTro", WindowsMessages.WM.P300A_DETECTED, true);

						NotifyOfChange();
					}
					break;


				case ProcessState.psAutoBaud:
					Console.WriteLine(msg);
				if ((tokens.Length > 6) &&
					((String.Compare(tokens[1], "EID", true) == 0) ||
					 (String.Compare(tokens[1], "RID", true) == 0)))
				{
					FModel = tokens[2];
					FFirmwareVersion = tokens[3];
					FBootloaderVersion = tokens[4];
					FSerialNumber = tokens[6];
                    // If an RID is sent it doesn't send an EID
                    if ((tokens.Length > 7) &&
                        (0 == String.Compare(tokens[1], "EID", true)))
                    {
                        FEngine = tokens[7];
                    }
                    else
                    {
                        // Guessing time
                        if (FFirmwareVersion[0] == '3')
                        {
                            FEngine = "OEM6";
                        }
                        else
                        {
                            FEngine = "";
                        }
                    }

					FState = ProcessState.psNone;
					FTimer.Enabled = false;

						WindowsMessages.WM eventID;
						if (String.Compare(FEngine, "OEMV3", true) == 0)
						{
							eventID = WindowsMessages.WM.P300B_DETECTED;
						}
						else if (String.Compare(FEngine, "OEMV1", true) == 0)
						{
							eventID = WindowsMessages.WM.P200N_DETECTED;
						}
						else if (String.Compare(FEngine, "OEM6", true) == 0)
						{
							eventID = WindowsMessages.WM.P300USB_DETECTED;
						}
						else if (String.Compare(FEngine, "OEMSTAR", true) == 0)
						{
							eventID = WindowsMessages.WM.P200NOEMSTAR_DETECTED;
						}
						else if (String.Compare(FEngine, "OEMV", true) == 0)
						{
							eventID = WindowsMessages.WM.P300B_DETECTED;
						}
						else
						{
							eventID = WindowsMessages.WM.P300B_DETECTED;
						}

						SendMessageUtils.SendMsgToProcess("DorsaTro", eventID, false);

						ProcessAutoBaudEvent(AutoBaudEvent.abEventPass);
				}
				else if (tokens.Length == 1  && msg.IndexOf("Raven") > -1)
				{
					ProcessAutoBaudEvent(AutoBaudEvent.abEventPass);
					}
					else if ((tokens.Length > 24) &&
						(String.Compare(tokens[21], "\"410\"", true) == 0))
					{
						// This is a unit running prior to v4.90
						SendMessageUtils.SendMsgToProcess("DorsaTro", WindowsMessages.WM.P300A_DETECTED, false);

						ProcessAutoBaudEvent(AutoBaudEvent.abEventPass);
					}
					break;

				case ProcessState.psWelterexPassthru:
					Console.WriteLine(msg);
					if ((tokens.Length > 0) &&
						(String.Compare(tokens[0], "Baud rates changed to 9600.", true) == 0))
					{
						ProcessWelterexPassthruEvent(WelterexPassthruEvent.npEventCheckResponse);
					}
					else if ((tokens.Length < 24) && (tokens.Length > 11) &&
						(String.Compare(tokens[11], "GPSCARD", true) == 0))
					{
						SendMessageUtils.SendMsgToProcess("DorsaTro", WindowsMessages.WM.P300B_PASSTHRUSUCCESS, false);

						ProcessWelterexPassthruEvent(WelterexPassthruEvent.npEventPass);
					}

					break;

				case ProcessState.psNone:
					FCommPort.OnRxLineEvent -= new TOnRxLineDelegate(this.CommPort_OnRxLine);
					FTimer.Enabled = false;
					break;
			}
		}
	}
}
