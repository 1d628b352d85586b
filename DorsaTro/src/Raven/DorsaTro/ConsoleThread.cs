/*
 * Runs one of the console programs, the install list's loader or TortaDex, from the current folder
 * with the arguments that a state stands for. Its standard output and error are handed line by
 * line to the subscribers of StdOutThread and StdErrThread, and ExitEvent gives the exit code
 * once the program has ended and both streams are read to their end.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Raven.DorsaTro
{
    /// <summary>
    /// States picks the argument set built by Arguments. P300BInstall gets the same arguments as
    /// Install. InstallNewViaTortaDex, like any value without its own case, falls to the default
    /// script FrontPanelUSB.txt.
    /// </summary>
    sealed internal class ConsoleThread
    {
        public enum States
        {
            Install,
            P300BInstall,
            Autobaud,
            Autodetect,
            SerialNumber,
            Authorize,
            DownloadFile,
            RunTortaDexPassthru,
            AuthViaTortaDex,
            DetectViaTortaDex,
            InstallViaTortaDex,
            InstallNewViaTortaDex
        }

        public delegate void ExitDelegate(int exitResult);

        /// <summary>
        /// Raised on the thread of whichever stream reader ends last, not on the caller's thread,
        /// and never after Abort.
        /// </summary>
        public event ExitDelegate ExitEvent;

        public string ApplicationName = string.Empty;
        public string InstallListName = string.Empty;
        public string CodeFilename = string.Empty;
        public string DownloadFilename = string.Empty;
        public string Authorization = string.Empty;
        /// <summary>
        /// These defaults reach the command line when the caller sets nothing, as in "-port 1
        /// -connectionbaud 9600 -serialnumber".
        /// </summary>
        public int PortNumber = 1;
        public int ConnectionBaud = 9600;
        public int DownloadBaud = 115200;

        private readonly StreamThread stdOutThread = new StreamThread();
        private readonly StreamThread stdErrThread = new StreamThread();
        private Process process;
        private States state;
        /// <summary>
        /// Counts the redirected streams not yet at their end. Start sets it to 2, each end takes
        /// one off, and 0 means the exit may be reported.
        /// </summary>
        private int openStreams;
        /// <summary>
        /// Set by Abort so that the ends caused by the kill raise no ExitEvent; Start clears it
        /// again.
        /// </summary>
        private bool isAborted;

        public ConsoleThread()
        {
            stdOutThread.Name = "StdOut";
            stdErrThread.Name = "StdErr";
            // These handlers only watch for the null end marker; outside subscribers get the lines
            // through StdOutThread and StdErrThread.
            stdOutThread.MessageEvent += new StreamThread.MessageDelegate(StdOutMessage);
            stdErrThread.MessageEvent += new StreamThread.MessageDelegate(StdErrMessage);
        }

        public StreamThread StdOutThread { get { return stdOutThread; } }

        public StreamThread StdErrThread { get { return stdErrThread; } }

        public States State { get { return state; } }

        public bool IsRunning
        {
            get { return process != null && !process.HasExited; }
        }

        public void Start(States newState)
        {
            // The path is resolved against the current directory. Arguments is built before any
            // field changes, so a failure there leaves the previous state in place.
            ProcessStartInfo info = new ProcessStartInfo(Path.GetFullPath(ApplicationName), Arguments(newState));
            // Redirecting standard output and error needs UseShellExecute off.
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;

            state = newState;
            isAborted = false;
            // Reset before the readers start, so that a fast program's two ends count against this
            // run.
            openStreams = 2;
            process = Process.Start(info);
            // The readers get their streams before they are started.
            stdOutThread.Stream = process.StandardOutput;
            stdErrThread.Stream = process.StandardError;
            stdOutThread.Start();
            stdErrThread.Start();
        }

        /// <summary>
        /// Ends the running program, which then ends as failed.
        /// </summary>
        public void Stop()
        {
            if (IsRunning)
            {
                // A killed program still closes its streams, so EndOfStream runs and ExitEvent
                // reports a nonzero code unless isAborted is set.
                process.Kill();
            }
        }

        /// <summary>
        /// Ends the program and the stream threads at once, and raises no ExitEvent.
        /// </summary>
        public void Abort()
        {
            // Set before the kill, so that EndOfStream, running on a reader thread, already sees
            // it.
            isAborted = true;
            Stop();
            stdOutThread.Abort();
            stdErrThread.Abort();
        }

        private string Arguments(States runState)
        {
            switch (runState)
            {
                case States.Install:
                case States.P300BInstall:
                    // Names are quoted so that one with spaces, such as "/r/COM 04.RL.XML",
                    // reaches the program as a single argument.
                    return string.Format("-port {0} -connectionbaud {1} -downloadbaud {2} -installlist \"{3}\" -progressbar",
                        PortNumber, ConnectionBaud, DownloadBaud, InstallListName);
                case States.Autobaud:
                    return string.Format("-port {0} -autobaud -progressbar", PortNumber);
                case States.Autodetect:
                    return "-autodetect -progressbar";
                case States.SerialNumber:
                    return string.Format("-port {0} -connectionbaud {1} -serialnumber", PortNumber, ConnectionBaud)
                        + (CodeFilename.Length > 0 ? string.Format(" -codefile \"{0}\"", CodeFilename) : string.Empty);
                case States.Authorize:
                    return string.Format("-port {0} -connectionbaud {1} -authcode \"{2}\" -authorize -progressbar",
                        PortNumber, ConnectionBaud, Authorization);
                case States.DownloadFile:
                    return string.Format("-port {0} -connectionbaud {1} -downloadbaud {2} -downloadfile \"{3}\" -progressbar",
                        PortNumber, ConnectionBaud, DownloadBaud, DownloadFilename);
                case States.AuthViaTortaDex:
                    return TortaDexArguments("auth.txt");
                case States.DetectViaTortaDex:
                    return TortaDexArguments("DetectReceiver.txt");
                case States.RunTortaDexPassthru:
                    return TortaDexArguments("Passthru.txt");
                case States.InstallViaTortaDex:
                    return TortaDexArguments("FrontPanel.txt");
                default:
                    return TortaDexArguments("FrontPanelUSB.txt");
            }
        }

        private string TortaDexArguments(string script)
        {
            // The quoted script, then the port and connection baud, e.g. "\"auth.txt\" 4 19200".
            return string.Format("\"{0}\" {1} {2}", script, PortNumber, ConnectionBaud);
        }

        private void StdOutMessage(string message)
        {
            if (message == null)
                EndOfStream(stdOutThread);
        }

        private void StdErrMessage(string message)
        {
            if (message == null)
                EndOfStream(stdErrThread);
        }

        // The last stream to end raises the exit, once the program has ended.
        private void EndOfStream(StreamThread thread)
        {
            thread.Stop();
            // The two readers run on separate threads, so the count drops atomically, and only the
            // reader that brings it to 0 goes on, giving one ExitEvent per Start.
            if (Interlocked.Decrement(ref openStreams) == 0)
            {
                // Both streams at their end does not prove the process has ended, and ExitCode is
                // only readable once it has.
                process.WaitForExit();
                if (!isAborted && ExitEvent != null)
                    ExitEvent(process.ExitCode);
            }
        }
    }
}
