/*
 * Runs a text script against a device on a serial port. The constructor opens the port and checks
 * the syntax of every script line before queuing it, so nothing runs unless the whole script is
 * valid. DoNextCommand then takes one queued line at a time. Lines without a leading '~' are sent
 * to the device. '~' commands either move straight on by calling DoNextCommand again, or wait
 * until one of these fires: the timer, a received line, the download loader finishing, or the
 * log-port manager. FCurrentCommandId is the shared state those handlers check to decide what to
 * do. Finished stops the timer, closes the port and raises OnFinished.
 */
namespace TortaDex
{
	using System;
	using System.IO;
	using System.Collections;
	using SolreVan;
	using System.Timers;
	using System.Windows.Forms;

	/// <summary>
	/// An  engine to run a file script for downloading and configuring a GE&ON platform.
	/// </summary>
	public class TScriptEngine
	{
		private StreamReader FScriptFile;
		private ICommPort FCommPort;
		
		/// <summary>
		/// Holds only lines that passed SyntaxCheck, in script order.
		/// </summary>
		private Queue FCommandQueue;
		private TTortaDex FLoader;
		/// <summary>
		/// The timer and receive handlers branch on this, so it must name the command currently
		/// waiting.
		/// </summary>
		private TCommandIds FCurrentCommandId = TCommandIds.scNotACommand;
		private string FCurrentCommand;
		/// <summary>
		/// The last plain line sent, which a timed-out WaitForMsg sends again.
		/// </summary>
		private string FLastCommand;
		private TLogPortManager FLogPortManager;
		private bool FCancelOnError = true;
		/// <summary>
		/// One-shot timer (AutoReset is false) that serves as the delay, as the response timeout
		/// and as the download progress tick.
		/// </summary>
		private System.Timers.Timer FTimer;
		private string FAwaitingMessage;
		/// <summary>
		/// Capped at 10 when a WaitForMsg command is read.
		/// </summary>
		private uint FRetriesLeft;
		/// <summary>
		/// Hidden form whose thread runs BeginInvoke calls and timer events, keeping sends and
		/// handlers on the thread that created the engine.
		/// </summary>
		private System.Windows.Forms.Form FSyncForm;
		private ParamLessDelegate finishedEventSource;
		private bool FSuccess = false;
		/// <summary>
		/// Base address given to each new download loader; the AppBase command changes it.
		/// </summary>
		private uint FAppBase = 0x120000;
		private bool FExpectEcho = false;

		public event ParamLessDelegate OnFinished
		{
			add {finishedEventSource += value;}
			remove {finishedEventSource -= value;}
		}

		/// <summary>
		/// TScriptEngine constructor
		/// </summary>
		/// <param name="ScriptFileName">Name of the text file that will get the download script</param>
		/// <param name="CommPortNumber">The number of the comm port to use</param>
		/// <param name="BaudRate">The baud rate to use for data rates from the port</param>
		/// <remarks>A TScriptEngine must be created on the Main UI thread so the Timer and Show functionality
		/// will be on the same thread as the window.  It is recommended that a standard application be created
		/// to hold the engine on the main thread and delegates are used to start an new instance on the main thread
		/// to perform the actual work.</remarks>
		public TScriptEngine(string ScriptFileName, int CommPortNumber, int BaudRate)
		{
			// A missing script file throws before any port or form is created.
			if(File.Exists(ScriptFileName))
			{
				FScriptFile = new StreamReader(ScriptFileName);
			}else
			{
				throw new Exception(String.Format("Script file {0} does not exist", ScriptFileName));
			}
			FSyncForm = new Form();
			// Reading Handle forces the window handle to be created, which BeginInvoke and the
			// timer's SynchronizingObject need.
			IntPtr handle = FSyncForm.Handle;
			FCommPort = new TComPortDotNet(CommPortNumber, BaudRate, FSyncForm);
			FCommPort.OnRxLineEvent += new TOnRxLineDelegate(FCommPort_OnRxLineEvent);
			try
			{
				FCommPort.Open();
				if(!FCommPort.IsOpen)
				{
					throw new Exception(String.Format("{0} is not available", FCommPort.ToString()));
				}
				FCommandQueue = new Queue();
				LoadQueue();
			}finally
			{
				// The script file is closed whether opening the port or loading the queue succeeds
				// or throws.
				FScriptFile.Close();
			}
			// 1000 ms is only a starting interval; EnableTimer() with no argument reuses whatever
			// interval was set last.
			FTimer = new System.Timers.Timer(1000);
			FTimer.AutoReset = false;
			FTimer.Elapsed += new System.Timers.ElapsedEventHandler(FTimer_Elapsed);
			FTimer.SynchronizingObject = FSyncForm;
		}

		public TScriptEngine(string ScriptFileName, int CommPortNumber) : this(ScriptFileName, CommPortNumber, TCommSettings.DefaultBaud)
		{
		}
		~TScriptEngine()
		{
			if(FCommPort != null)
				FCommPort.Close();
			FCommPort = null;
			if(FTimer != null)
				FTimer.Enabled = false;
			FTimer = null;
			FLogPortManager = null;
			FLoader = null;
		}

		/// <summary>
		/// Loads the queue with coommand lines from the script file
		/// </summary>
		private void LoadQueue()
		{
			// An empty file throws, and the first line that fails SyntaxCheck aborts the whole
			// load.
			string line = FScriptFile.ReadLine();
			if(line == null)
			{
				throw new Exception("Script file is empty");
			}
			while(line != null)
			{
				if(SyntaxCheck(line))
				{
					FCommandQueue.Enqueue(line);
				}else
				{
					throw new Exception(String.Format("Command: {0} has invalid syntax", line));
				}
				line = FScriptFile.ReadLine();
			}
		}
/// <summary>
/// Checks a single line to verify the syntax of the command
/// </summary>
/// <param name="Command">Command line of a script</param>
/// <returns>True indicates the syntax is correct</returns>
		private bool SyntaxCheck(string Command)
		{
			bool result = false;
			string[] parsedCommand = null;
			// An empty line fails, so a blank line anywhere in the script makes LoadQueue throw.
			if(Command == null || Command.Length == 0)
			{
				result = false;
				return result;
			}
			// Lines without '~' are raw text for the device and always pass.
			if(Command[0] != '~')
			{
				result = true;
				return result;
			}
			parsedCommand = ScriptCommands.ParseCommand(Command);
			TCommandIds commandID = ScriptCommands.GetCommandId(parsedCommand[0]);
			if(commandID == TCommandIds.scNotACommand)
			{
				result = false;
				return result;
			}

			switch(commandID) 
			{
				case TCommandIds.scSetBaud:
				case TCommandIds.scDelay:
				case TCommandIds.scRetry:
				case TCommandIds.scSetStopBits:
					// These commands need an integer in the second part.
					if(parsedCommand.Length > 1)
					{
						try
						{
							int val = Convert.ToInt32(parsedCommand[1]);
							result = true;
						}catch{result = false;}
					}else
					{
						result = false;
					}
					break;
				case TCommandIds.scTestExist:
				case TCommandIds.scAppBase:
				case TCommandIds.scDlcon:
					if(parsedCommand.Length > 1)
					{
						result = true;
					}else
					{
						result = false;
					}
					break;
				// Parts are: the name, an integer timeout in ms, the message to wait for, and an
				// optional integer retry count.
				case TCommandIds.scWaitForMsg:
					if(parsedCommand.Length > 2)
					{
						try
						{
							int val = Convert.ToInt32(parsedCommand[1]);
							result = true;
						}catch{result = false;}
					}else
					{
						result = false;
					}
					if(result && parsedCommand.Length > 3)
					{
						try
						{
							int val = Convert.ToInt32(parsedCommand[3]);
							result = true;
						}catch{result = false;}
					}
					break;
				case TCommandIds.scDownload:
					if(parsedCommand.Length > 2)
					{
						// A third part is only accepted if it equals "NoCompression", ignoring
						// case; two parts (the name and a file) is also valid.
						if(String.Compare(parsedCommand[2], "NoCompression", true) == 0)
						{
							result = true;
						}else
						{
							result = false;
						}
					}else
					{
						if(parsedCommand.Length > 1)
						{
							result = true;
						}else
						{
							result = false;
						}
					}
					break;
				// Any other known command needs no arguments.
				default:
					result = true;
					break;
			}
			return result;
		}
/// <summary>
/// Executes the next command in the queue.  If no further commands are recorded 
/// in the queue, the engine shuts down gracefully
/// </summary>
		public void DoNextCommand()
		{
			// Cleared first so that a stale id cannot steer the timer or receive handlers while
			// the next line is worked out.
			FCurrentCommandId = TCommandIds.scNotACommand;
			FCurrentCommand = "";
			if(FCommandQueue.Count > 0)
			{
				try
				{
					FCurrentCommand = (string) FCommandQueue.Dequeue();
					if(FCurrentCommand == null || FCurrentCommand.Length == 0)
					{
						DoNextCommand();
						return;
					}
					// BeginInvoke queues the send on the form's thread, and the next line is taken
					// at once without waiting for a reply. Each plain line or immediate command
					// adds one level of recursion.
					if(FCurrentCommand[0] != '~')
					{
						FLastCommand = FCurrentCommand;
						FSyncForm.BeginInvoke(new TStringDelegate(SendCommand), new object[]{FCurrentCommand});
						DoNextCommand();
						return;
					}
					string[] parsedCommand = ScriptCommands.ParseCommand(FCurrentCommand);
				
					FCurrentCommandId = ScriptCommands.GetCommandId(parsedCommand[0]);
					switch(FCurrentCommandId) 
					{
						case TCommandIds.scDelay:
							FTimer.Interval = Convert.ToInt32(parsedCommand[1]);
							EnableTimer();
							break;
						// Waits for a received line containing the message. Example: timeout 2000
						// and retries 15 waits 2000 ms per try, with at most 10 resends of
						// FLastCommand.
						case  TCommandIds.scWaitForMsg:
							FAwaitingMessage = parsedCommand[2];
							FTimer.Interval = Convert.ToInt32(parsedCommand[1]);
							if(parsedCommand.Length > 3)
							{
								FRetriesLeft = Convert.ToUInt32(parsedCommand[3]);
								if(FRetriesLeft > 10)
									FRetriesLeft = 10;
							}else
							{
								FRetriesLeft = 0;
							}
							EnableTimer();
							break;
						case TCommandIds.scTestExist:
							if(File.Exists(parsedCommand[1]))
							{
								DoNextCommand();
							}else
							{
								Console.WriteLine(String.Format("File: {0} does not exist", parsedCommand[1]));
								Finished(false);
							}
							break;
						case TCommandIds.scSetBaud:
							FCommPort.Open(((TCommSettings) FCommPort.Settings).port, Convert.ToInt32(parsedCommand[1]));
							DoNextCommand();
							break;
						// A value of 1 selects one stop bit; any other integer selects two. The
						// port is then reopened so the setting takes effect.
						case TCommandIds.scSetStopBits:
							((TCommSettings) FCommPort.Settings).stopBits = Convert.ToInt32(parsedCommand[1]) == 1?
								StopBits.one:StopBits.two;
							FCommPort.Open();
							DoNextCommand();
							break;
						case TCommandIds.scMessage:
							if(parsedCommand.Length > 1)
							{
								string S = "";
							// Joins the remaining parts, each with a leading space.
							for(int index=1; index < parsedCommand.Length; index++)
							{
								S += " " + parsedCommand[index];
							}
								Console.WriteLine(S);
							}
							DoNextCommand();
							break;
						case TCommandIds.scAppBase:
							// Parsed as hexadecimal, so "20000" gives 0x20000.
							FAppBase = Convert.ToUInt32(parsedCommand[1], 16);
							DoNextCommand();
							break;
						case TCommandIds.scDownload:
							// The engine stops handling received lines so the loader's replies are
							// not treated as script input. FLoader_OnFinishedEvent attaches the
							// handler again.
							FCommPort.OnRxLineEvent -= new TOnRxLineDelegate(this.FCommPort_OnRxLineEvent);
							// A new loader is created only if there is none or the last one
							// finished; otherwise the existing loader is run again.
							if(FLoader == null || FLoader.Finished)
							{
								FLoader = new TTortaDex(new FileStream(parsedCommand[1], FileMode.Open, FileAccess.Read), FCommPort, FAppBase);
							}
							FLoader.ExpectEcho = FExpectEcho;
							if(parsedCommand.Length > 2)
							{
								if(String.Compare(parsedCommand[2], "NoCompression", true) == 0)
								{
									FLoader.Compression = false;
								}
							}
							FLoader.OnFinishedEvent += new ParamLessDelegate(FLoader_OnFinishedEvent);
							// During a download the timer acts as a 5-second progress tick rather
							// than a timeout.
							EnableTimer(5000);
							FLoader.Run();
							break;
						case TCommandIds.scComment:
							DoNextCommand();
							break;
						case TCommandIds.scAutoBaud:
							if(FLogPortManager == null)
							{
								FLogPortManager = new TLogPortManager(FCommPort);
								FLogPortManager.OnLogPortInfoChange += new TOnNotifyDelegate(this.FLogPortManager_OnLogPortInfoChange);
							}
							// The script resumes from FLogPortManager_OnLogPortInfoChange, which
							// attaches this handler again.
							FCommPort.OnRxLineEvent -= new TOnRxLineDelegate(this.FCommPort_OnRxLineEvent);
							FLogPortManager.AutoBaud();
							break;
						case TCommandIds.scResumeOnError:
							FCancelOnError = false;
							DoNextCommand();
							break;
						case  TCommandIds.scCancelOnError:
							FCancelOnError = true;
							DoNextCommand();
							break;
						case TCommandIds.scVerifyChecksum:
							EnableTimer(4000);
							// The reply is checked in VerifyCheckSumResult; if no valid reply
							// arrives within 4 s, FTimer_Elapsed fails the script.
							SendCommand("<AppChecksum>");
							break;
						case TCommandIds.scDlcon:
							// FTimer_Elapsed has no case for this id, so when this timer expires
							// it is only disabled. Nothing here moves the script on.
							FTimer.Interval = 300000;
							FTimer.Enabled = true;
							break;
						case TCommandIds.scExpectEcho:
							FExpectEcho = true;
							DoNextCommand();
							break;
						case TCommandIds.scCheckPorts:
							FileInfo fi=new FileInfo("comPorts.txt");
							StreamWriter sw=fi.CreateText();
							// Probes COM1 to COM50. Ports reported absent are left out of the
							// file.
							for(int p=1;p<51;p++)
							{
								PortStatus ret=CommUtils.IsPortAvailable(p);
								if(ret==PortStatus.available)
									sw.WriteLine("Com "+p+" Available");
								else if(ret==PortStatus.unavailable)
									sw.WriteLine("Com "+p+" Unavailable");
							}
							sw.Close();
							DoNextCommand();
							break;
						case TCommandIds.scWelterexPassthru:
							if (FLogPortManager == null)
							{
								FLogPortManager = new TLogPortManager(FCommPort);
								FLogPortManager.OnLogPortInfoChange += new TOnNotifyDelegate(this.FLogPortManager_OnLogPortInfoChange);
							}
							FCommPort.OnRxLineEvent -= new TOnRxLineDelegate(this.FCommPort_OnRxLineEvent);
							FLogPortManager.WelterexPassthru();
							break;
						case TCommandIds.scWelterexPassthruSuccess:
							FLogPortManager.WelterexPassthruSuccess();
							// Ends the script as a success even if lines remain in the queue.
							Finished(true);
							break;
						default:
							break;
					}
				}catch(Exception e)
				{
					// Any exception, such as a bad number or a missing download file, counts as a
					// failure of this command.
					Console.WriteLine(e.Message);
					Finished(false);
				}
			}else
			{
				// An empty queue means the script completed.
				Finished(true);
			}
		}
		public bool Success
		{
			get {return FSuccess; }
		}
		public void Finished(bool Success)
		{
			// the command that ends here has no timeout left
			FTimer.Enabled = false;
			// With resume-on-error, a failure moves on to the next line and FSuccess is left
			// unchanged.
			if(!Success && !FCancelOnError)
			{
				DoNextCommand();
				return;
			}
		
			FSuccess = Success;
			// The port is closed before OnFinished subscribers run.
			if(FCommPort != null)
				FCommPort.Close();
			if(finishedEventSource != null)
			{
				finishedEventSource();
			}
		}

		private void FLoader_OnFinishedEvent()
		{
			FCommPort.OnRxLineEvent += new TOnRxLineDelegate(FCommPort_OnRxLineEvent);
			if(FLoader.Successful)
			{
				UpdateDownloadProgress();
				DoNextCommand();
			}else
			{
				Console.WriteLine(String.Format("Download failed:{0}", FLoader.LastReport));
				Finished(false);
			}
		}
		private void FTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			// Disabled first so that a handler that does not restart the timer leaves it stopped.
			FTimer.Enabled = false;
			switch(FCurrentCommandId) 
			{
				case TCommandIds.scDelay:
					DoNextCommand();
					break;
				case TCommandIds.scWaitForMsg:
					Console.WriteLine(String.Format("Timed out waiting for: {0}", FAwaitingMessage));
					// Example: with 2 retries the last plain line is resent twice; the third
					// timeout fails the command.
					if(FRetriesLeft != 0)
					{
						FSyncForm.BeginInvoke(new TStringDelegate(SendCommand), new object[] {FLastCommand});
						FRetriesLeft--;
						EnableTimer();
					}else
					{
						Finished(false);
					}
					break;
				// Re-armed with the same 5000 ms interval until the loader's finished event
				// changes the current command.
				case TCommandIds.scDownload:
					UpdateDownloadProgress();
					EnableTimer();
					break;
				case TCommandIds.scVerifyChecksum:
					Console.WriteLine("VerifyChecksum timeout");
					Finished(false);
					break;
				case TCommandIds.scTestExist:
					break;
			
			}
		}

		private bool VerifyCheckSumResult(string msg)
		{
			
			try
			{
				// Splits on single spaces, then moves the non-empty items to the front so runs of
				// spaces are tolerated. Example: "Sum   1A2B" puts "1A2B" in items[1].
				string[] items= msg.Split(' ');
				if(FLoader == null || items.Length < 2)
				{
					return false;
				}
		        int y=0;
		        for(int x=0;x<items.Length;x++)
		        {
		        	if(items[x]!="")
		        		items[y++]=items[x];
		        }
				// A second item that is not hex throws, and the catch then fails the command. A
				// one-item line just returns false.
				uint chsum = Convert.ToUInt32(items[1], 16);
				// On a mismatch this method calls Finished itself, so the caller only logs the
				// line.
				if(chsum != this.FLoader.ImageChecksum)
				{
					Console.WriteLine(items[1]+" != "+FLoader.ImageChecksum.ToString("X"));
					Finished(false);
					return false;
				}
				return true;
			}catch(Exception e)
			{
				Console.WriteLine("VerifyCheckSumResult error: " + e.Message);
				Finished(false);
				return false;
			}
		}
		private void FCommPort_OnRxLineEvent(object sender, string msg)
		{
			if(FCurrentCommandId == TCommandIds.scWaitForMsg)
			{
				// A substring match, so the message may appear anywhere in the received line.
				if(msg.IndexOf(FAwaitingMessage) > -1)
				{
					FTimer.Enabled = false;
					Console.WriteLine(String.Format("Recieved: {0} in {1}", FAwaitingMessage, msg));
					DoNextCommand();
				}else
				{
					Console.WriteLine(msg);
				}
				return;
			}
			if(FCurrentCommandId == TCommandIds.scVerifyChecksum)
			{
				if(VerifyCheckSumResult(msg))
				{
					FTimer.Enabled = false;
					DoNextCommand();
				}else
					Console.WriteLine(msg);
				return;
			}else
			{
				Console.WriteLine(msg);
			}
		}

		private void FLogPortManager_OnLogPortInfoChange(object sender)
		{
			if(FCurrentCommandId == TCommandIds.scAutoBaud)
			{
				if(FLogPortManager.AutoBaudSuccess)
				{
					Console.WriteLine(String.Format("Autobaud set bit rate to: {0}", FLogPortManager.BaudRate));
					FCommPort.OnRxLineEvent += new TOnRxLineDelegate(this.FCommPort_OnRxLineEvent);
					DoNextCommand();
				}else
				{
					if(!FCancelOnError)
					{
						// With resume-on-error, a failed autobaud reopens the same port at 19200
						// and continues.
						FCommPort.Open(((TCommSettings) FCommPort.Settings).port, 19200);
						Console.WriteLine("Autobaud failed.  Assuming 19200 baud rate");
						FCommPort.OnRxLineEvent += new TOnRxLineDelegate(this.FCommPort_OnRxLineEvent);
						DoNextCommand();
					}else
						Finished(false);
				}
			}else if(FCurrentCommandId == TCommandIds.scWelterexPassthru)
			{
				// The handler is attached again whether or not the passthru succeeded.
				FCommPort.OnRxLineEvent += new TOnRxLineDelegate(this.FCommPort_OnRxLineEvent);
				if(FLogPortManager.WelterexPassthruSucceeded)
				{
					Console.WriteLine(String.Format("Welterex passthru set bit rate to: {0}", FLogPortManager.BaudRate));
					DoNextCommand();
				}else
				{
					Finished(false);
				}
			}
		}	
		private void SendCommand(string cmd)
		{
			FCommPort.SendStringCRLF(cmd);
		}
		
		private void EnableTimer(int Interval)
		{
			// Stop before Start restarts the full countdown even if the timer was already running.
			FTimer.Stop();
			FTimer.Interval = Interval;
			FTimer.Start();
		}
		
		private void EnableTimer()
		{
			EnableTimer((int)(FTimer.Interval));
		}
		
		
		private void UpdateDownloadProgress()
		{
			// PercentDone is a fraction from 0 to 1, so 0.25 prints as 25.
			Console.WriteLine(String.Format("Download {0}% complete", 
				FLoader.PercentDone * 100));
		}
	}
}
