namespace TortaDex
{
	using System;
	using System.IO;
	using System.Collections;
	using SolreVan;

	/// <summary>
	/// TTortaDex is a notoriously asynchronous download manager.  The caller
	/// is required to subscribe to the OnFinishedEvent to guage when the download has
	/// completed.  Cancelation of an in progress Download is activated by calling
	/// the Cancel Method.
	/// </summary>
	public class TTortaDex
	{
		private const string RESPONSE_OK = "[Ok]";
		private const string RESPONSE_PROGRAMMING_OK = "Programming Ok";
		private const string RESPONSE_END = "[End]";
		private THexUtils FHexUtils;
		private Stream FInputStream;
		private ICommPort FCommPort;
		private StreamReader FInputReader;
		private System.Timers.Timer FTimer;
		private bool FFinished = false;
		private bool FSuccessful = false;
		private int FErrorCount = 0;
		private int FErrorLimit = 10;
		private int FEchoCount = 0;
		private bool FExpectEcho = false;

		private string FLastReport;
		private Queue FLinesSentQueue;
		private event ParamLessDelegate finishedEventSource;
		private TSendState FSendState = TSendState.ssIdle;
		private string FSyncronousLineToSend;
		private bool FCompression = true;

		/// <summary>
		/// In this event is subscribed to by the caller and called after the
		/// TTortaDex has completed its asynchronous action.
		/// </summary>
		public event ParamLessDelegate OnFinishedEvent
		{
			add {
				finishedEventSource += value;
			}
			remove {
				finishedEventSource -= value;
			}
		}

		public TTortaDex(Stream InputStream, ICommPort CommPort) : this(InputStream, CommPort, 0x120000)
		{
			
		}

		/// <summary>
		/// Constructor for TTortaDex.
		/// </summary>
		/// <param name="InputStream">Stream pointing to image data in an INTEL HEX format file.</param>
		/// <param name="CommPort">A properly configured ICommPort implementation</param>
		/// <param name="ApplicationBase">A Memory address that will be the base for the any loaded app.</param>
		public TTortaDex(Stream InputStream, ICommPort CommPort, uint ApplicationBase)
		{
			FInputStream = InputStream;
			if(FInputStream.Length == 0)
			{
				throw new Exception("Input stream empty");
			}
			FHexUtils = new THexUtils();
			FHexUtils.ApplicationBase = ApplicationBase;
			FInputReader = new StreamReader(FInputStream);
			FInputStream.Seek(0, SeekOrigin.Begin);
			FCommPort = CommPort;
			FTimer = new System.Timers.Timer(2000);
			FTimer.Elapsed += new System.Timers.ElapsedEventHandler(FTimer_Elapsed);
			System.Windows.Forms.Form f = new System.Windows.Forms.Form();
			IntPtr Handle = f.Handle;
			FTimer.SynchronizingObject = f;
			
			FLinesSentQueue = new Queue(2);
		}

		/// <summary>
		/// This Method starts the TTortaDex.  Must be bound to the image, application base, and comm port
		/// before calling Run.  Must also bind the OnFinishedEvent so that the App will know when the download
		/// is complete.
		/// </summary>
		public void Run()
		{
			try
			{
				FCommPort.OnRxLineEvent += new TOnRxLineDelegate(this.FCommPort_OnRxLineEvent);
				if(!FCommPort.IsOpen)
				{
					FCommPort.Open();
					System.Threading.Thread.Sleep(10);
				}

				SendLine();
			}
			catch(Exception e)
			{
				Console.WriteLine(e.Message);
				ProcessEvent(TLoaderEvent.leCancel);
			}
		}

		/// <summary>
		/// Use this properly to get a valid image checksum after the image has been succesfuly downloaded
		/// </summary>
		public uint ImageChecksum{
			get{ return FImageChecksum;}
		}
		/// <summary>
		///  Use this property to enable hex record that are encoded in our home brewed encoding scheme which
		///  compresses the memory image
		/// </summary>
		public bool Compression{
			get{ return FCompression;}
			set{ FCompression = value;}
		}

		/// <summary>
		/// Indicates success in the conclusion of the Download
		/// </summary>
		public bool Successful
		{
			get{return FSuccessful; }
		}
		/// <summary>
		/// Read only property than can be used to guage progress while waiting for the download to complete
		/// </summary>
		public float PercentDone{ get{ return (float) FInputStream.Position / (float) FInputStream.Length; } }

		/// <summary>
		/// Controls the number of errors before the download will abandon the effort.  This is the maximum
		/// number of retries on a line.
		/// </summary>
		public int ErrorLimit{ get{ return FErrorLimit;}  set{FErrorLimit = value;}}

		/// <summary>
		/// In the case of a remote GUI, the echo of a commport line can cause alot of problems,  This tells
		/// the TTortaDex to expect an echo.  Don't count on having to set this true
		/// </summary>
		public bool ExpectEcho{ get{ return FExpectEcho;} set{ FExpectEcho = value; }}
		/// <summary>
		/// Read only property that indicated that the download has finished
		/// </summary>
		public bool Finished
		{
			get{ return FFinished; }
		}
		public string LastReport
		{
			get{ return FLastReport; }
		}
		/// <summary>
		/// Cancels and asynchronous download.
		/// </summary>
		public void Cancel()
		{
			ProcessEvent(TLoaderEvent.leCancel);
		}

		private uint  FImageChecksum;
		public string CompressTo64bitEncLine(string line)
		{
			if(FCompression)
			{
				return FHexUtils.CompressTo64bitEncLine(line);
			}else
			{
				return line;
			}
		}
		private void InternalSend(string line)
		{
			FLinesSentQueue.Enqueue(line);
			FErrorCount = 0;
			FCommPort.SendStringCRLF(line);
			ResetTimer();
		}
		private void SendLine()
		{
			if(FSendState == TSendState.ssIdle || FSendState == TSendState.ssFullSpeed)
			{
				string line = FInputReader.ReadLine();
				while(line != null && line.Length == 0)
					line = FInputReader.ReadLine();
				if(line != null)
				{
					if(line[0] != ':') 
					{
						line = FHexUtils.Uncompress64bitEncLine(line);
					}
					THexUtils.HexRecordType htype = FHexUtils.ProcessHexLine(line);
					switch(htype)
					{
						case THexUtils.HexRecordType.HEX_EXT_LINEAR_ADDR_RECORD:
							if(FLinesSentQueue.Count == 0)
							{
								FSendState =  TSendState.ssSyncronous;
								line = CompressTo64bitEncLine(line);
								InternalSend(line);
								
							}else
							{
								FSendState = TSendState.ssFlushing;
								FSyncronousLineToSend = CompressTo64bitEncLine(line);
							}
							break;
						default:
							FSendState= TSendState.ssFullSpeed;
							line = CompressTo64bitEncLine(line);
							InternalSend(line);
							if(FLinesSentQueue.Count < 2)
							{SendLine();}
							break;
					}
				}else
				{
					if(FLinesSentQueue.Count == 0)
					ProcessEvent(TLoaderEvent.leDone);
				}
				return;
			}
			if(FSendState == TSendState.ssFlushing)
			{
				if(FLinesSentQueue.Count == 0)
				{
					FSendState = TSendState.ssSyncronous;
					InternalSend(FSyncronousLineToSend);
					FSyncronousLineToSend = null;
				}
				return;
			}
			if(FSendState == TSendState.ssSyncronous)
			{
				FSendState = TSendState.ssFullSpeed;
				SendLine();
			}
		}

		private void ReSend()
		{
			if(FErrorCount < FErrorLimit)
			{
				string line = (string) FLinesSentQueue.Dequeue();
				FLinesSentQueue.Enqueue(line);
				FCommPort.SendStringCRLF(line);
				FErrorCount++;
				ResetTimer();
			}else
			{
				FLastReport = "Error Limit Exceeded";
				ProcessEvent(TLoaderEvent.leCancel);
			}
		}

		private void ResetTimer()
		{
			FTimer.Enabled = false;
			FTimer.Enabled = true;
		}

		private void RaiseFinished()
		{
			FCommPort.OnRxLineEvent -= new TOnRxLineDelegate(this.FCommPort_OnRxLineEvent);
			if(finishedEventSource != null)
			{
				try
				{
					finishedEventSource();
				}catch(Exception e)
				{
					Console.WriteLine(e.Message);
				}
				FTimer.Enabled = false;
			}
		}

		private enum TLoaderEvent{leSuccess, leTimeOut, leCancel, leFailure, leDone};

		private enum TSendState {ssIdle, ssFullSpeed, ssFlushing, ssSyncronous };
		private void ProcessEvent(TLoaderEvent AEvent)
		{
			if(Finished)
			{
				FTimer.Enabled = false;
				return;
			}
			switch(AEvent)
			{
				case TLoaderEvent.leTimeOut:
					ReSend();
					break;
				case TLoaderEvent.leSuccess:
					FEchoCount = 0;
					FLinesSentQueue.Dequeue();
					SendLine();
					break;
				case TLoaderEvent.leFailure:
					if(ExpectEcho && FEchoCount == 0)
					{
						FEchoCount++;
					}else
					{
						ReSend();
					}
					break;
				case TLoaderEvent.leDone:
					FFinished = true;
					FSuccessful = true;
					FImageChecksum = FHexUtils.ChecksumOnesCompliment32OnImage();
					RaiseFinished();
					break;
				default:
					FFinished = true;
					RaiseFinished();
					break;
			}
		}
		
		private void FCommPort_OnRxLineEvent(object sender, string msg)
		{
			if(String.Compare(RESPONSE_OK, msg) == 0
				|| String.Compare(RESPONSE_PROGRAMMING_OK, msg) == 0
					|| String.Compare(RESPONSE_END, msg) == 0)
			{
				ProcessEvent(TLoaderEvent.leSuccess);
			}else if(msg.IndexOf("Dbg") > -1)
			{
				Console.WriteLine(msg);
				}else if(msg.IndexOf("DBG") > -1)
			   {
				Console.WriteLine(msg);
			}else
			{
				ProcessEvent(TLoaderEvent.leFailure);
				Console.WriteLine(msg);
			}
		}

		private void FTimer_Elapsed(object sender, 
			System.Timers.ElapsedEventArgs e)
		{
			ProcessEvent(TLoaderEvent.leTimeOut);
			Console.WriteLine("Response timeout");
		}
	}
}
