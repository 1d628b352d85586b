using System;
using System.IO;
using System.Windows.Forms;

namespace SolreVan
{
	public class TComPortLogger
	{
		#region Member variables

		private ICommPort FCommPort;

		private string    FLogFileName;

		private bool      FLogging;

		private FileStream       FLogFile;
		private StreamWriter     FLogFileWriter;
		private BinaryWriter     FBinaryFileWriter;
		private bool             FBinaryMode = false;

		private bool      FPaused = false;

		#endregion

		/// <summary>
		/// CommPort object is required on construction
		/// </summary>
		public TComPortLogger(ICommPort ACommPort)
		{
			this.CommPort = ACommPort;
		}

		/// <summary>
		/// Destructor
		/// </summary>
		~TComPortLogger()
		{
            CommPort = null;
			Logging = false;
		}

		#region Internal methods
		private void Internal_StartLogging()
		{
			if (FLogging)
			{
				// already logging, just return
				return;
			}

			// if the log file name is not set we will create one
			CreateUniqueFileName();

			// create our file and writer
			FLogFile       = new FileStream(this.LogFileName, FileMode.CreateNew);
			if (BinaryMode)
			{
				FBinaryFileWriter = new BinaryWriter(FLogFile);
			}
			else
			{
				FLogFileWriter = new StreamWriter(FLogFile);
			}
		}

		private void Internal_StopLogging()
		{
			if (!FLogging)
			{
				// not logging, just return
				return;
			}

			// flush the log file and close it
			if (BinaryMode)
			{
				try
				{
					FBinaryFileWriter.Flush();
					FBinaryFileWriter.Close();
				}
				catch {};

				FBinaryFileWriter = null;
			}
			else
			{
				try
				{
					FLogFileWriter.Flush();
					FLogFileWriter.Close();
				}
				catch {};

				FLogFileWriter = null;
			}

			if (FLogFile.CanWrite)
			{
				FLogFile.Flush();
				FLogFile.Close();
			}
			FLogFile = null;
		}

		private void CommPort_OnRxTxLine( object sender, string msg )
		{
			this.InsertMessage(msg);
		}

		private void CreateUniqueFileName()
		{
			// If the filename hasn't been set yet we'll create it based
			// on the data and time and comm port.
			if (LogFileName is null)
			{
				LogFileName =                             DateTime.Now.ToString("yyyy_MMMM_dd HH_mm_ss", System.Globalization.DateTimeFormatInfo.InvariantInfo) +
					" " + CommPort.ToString() +
					".log";
			}
			// OK we've got the suggestion for the file name.  Let's see if that
			// file already exists.  If so, we'll loop on trying to create a unique
			// name.

			// Strip the extension from the file.
			int n = 0;
			string ext = Path.GetExtension(LogFileName);
			string f = LogFileName.Substring(0, LogFileName.Length - ext.Length);
			while ((n < 10000) && (File.Exists(LogFileName)))
			{
				LogFileName = f + n.ToString() + ext;
				n++;
			}

			// If we made it through the loop and there's still an existing file
			// raise an error
			if (File.Exists(LogFileName))
			{
				throw new Exception("Unable to create unique filename");
			}
		}
		#endregion

		#region Public methods

		/// <summary>
		/// Inserts a message into the log that is not reflective of data on
		/// the actual communications port, such as annotations, or times, etc.
		/// </summary>
		public void InsertMessage(string msg)
		{
			if (Logging)
			{
				try
				{
					if (BinaryMode)
					{
						FBinaryFileWriter.Write(msg.ToCharArray());
						FBinaryFileWriter.Write('\r');
						FBinaryFileWriter.Write('\n');
					}
					else
					{
						FLogFileWriter.WriteLine(msg);
					}
				}
				catch (Exception e)
				{
					Logging = false;
					MessageBox.Show(e.Message + "\r" + e.StackTrace, "Logging exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
				};
			}
		}


		/// <summary>
		/// Starts logging data using a locally generated filename
		/// </summary>
		public void StartLogging()
		{
			// start logging
			Logging = true;
		}


		/// <summary>
		/// Starts logging data to a specific file
		/// </summary>
		/// <param name="ALogFileName">The name of the file to be generated</param>
		public void StartLogging(string ALogFileName)
		{
			LogFileName = ALogFileName;
			Logging = true;
		}


		/// <summary>
		/// Terminates logging
		/// </summary>
		public void StopLogging()
		{
			// stop logging
			Logging = false;
		}


		/// <summary>
		/// Pauses the logging mechanism
		/// </summary>
		public void Pause()
		{
			FPaused = true;
		}


		/// <summary>
		/// Resumes logging
		/// </summary>
		public void Resume()
		{
			FPaused = false;
		}

        #endregion

		#region Properties

		/// <summary>
		/// Gets/Sets the CommPort
		/// </summary>
		public ICommPort CommPort
		{
			get { return FCommPort; }
			set
			{
				if (FCommPort != value)
				{
					// clear the logging
					Logging = false;

				}

                if (FCommPort != null)
                {
                    FCommPort.OnTxLineEvent -= new TOnTxLineDelegate(CommPort_OnRxTxLine);
					if (BinaryMode)
					{
						FCommPort.OnRxDataEvent -= new TOnRxDataDelegate(CommPort_OnRxDataEvent);
					}
					else
					{
						FCommPort.OnRxLineEvent -= new TOnRxLineDelegate(CommPort_OnRxTxLine);
					}
                }

                FCommPort = value;

                if (FCommPort != null)
                {
					FCommPort.OnTxLineEvent += new TOnTxLineDelegate(CommPort_OnRxTxLine);
					if (BinaryMode)
					{
						FCommPort.OnRxDataEvent += new TOnRxDataDelegate(CommPort_OnRxDataEvent);
					}
					else
					{
						FCommPort.OnRxLineEvent += new TOnRxLineDelegate(CommPort_OnRxTxLine);
					}
                }
			}
		}

		/// <summary>
		/// Gets/Sets if logging should happen in Binary
		/// </summary>
		public bool BinaryMode
		{
			get 
			{
				return FBinaryMode;
			}
			set 
			{
				// A log that is being written is closed with the writer of its mode and
				// restarted with the writer of the new one.
				bool restart = FLogging;
				if (restart)
				{
					this.StopLogging();
				}
				FBinaryMode = value;

                FCommPort.OnRxLineEvent -= new TOnRxLineDelegate(CommPort_OnRxTxLine);
                FCommPort.OnRxDataEvent -= new TOnRxDataDelegate(CommPort_OnRxDataEvent);

				if (FBinaryMode)
				{
					FCommPort.OnRxDataEvent += new TOnRxDataDelegate(CommPort_OnRxDataEvent);
				}
				else
				{
					FCommPort.OnRxLineEvent += new TOnRxLineDelegate(CommPort_OnRxTxLine);
				}
				if (restart)
				{
					this.StartLogging();
				}
			}
		}
		/// <summary>
		/// Gets/sets the logging status
		/// </summary>
		public bool Logging
		{
			get { return FLogging && !FPaused; }
			set 
			{ 
				if (value)
				{
					// OK we're starting to log, let's do the internal start actions
					Internal_StartLogging();
					FLogging = true;
				}
				else
				{
					// OK we're stopping, let's do the internal stop actions
					Internal_StopLogging();
					FLogging = false;
				}
			}
		}

		
		/// <summary>
		/// The log file name, which you can set before logging or which will be 
		/// calculated if it is not set
		/// </summary>
		public string LogFileName
		{
			get { return FLogFileName; }
			set 
			{
				FLogFileName = value;
				if (FLogging)
				{
					// Stop logging first just in case
					this.StopLogging();
					// restart logging.  This will cause the new file name to get created.
					this.StartLogging();
				}
			}
		}

		#endregion

		/// <summary>
		/// Handler for the Binary OnRxDataEvent
		/// </summary>
		private void CommPort_OnRxDataEvent( object sender, byte[] data )
		{
			if (Logging)
			{
				try
				{
					FBinaryFileWriter.Write(data);
				}
				catch (Exception e)
				{
					Logging = false;
					MessageBox.Show(e.Message + "\r" + e.StackTrace, "Logging exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
				};
			}
		}

	}
}
