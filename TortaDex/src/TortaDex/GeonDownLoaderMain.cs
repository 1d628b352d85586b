/*
 * Console entry point of TortaDex. It reads the script path, port and baud from the arguments,
 * builds a TScriptEngine, and runs its first command. A message loop then runs until OnFinished
 * sets the result and exits. The process returns 0 on success and -1 on failure or bad arguments.
 */
using System;
using System.Windows.Forms;
using SolreVan;

namespace TortaDex  {
	public class GeonDownLoaderMain	{
		private string[] FConsoleArgs;
		private TScriptEngine FScriptEngine;

		/// <summary>
		/// Static so that Main can read the result that the instance code set.
		/// </summary>
		static private int FSuccess = 0;

		[STAThread]
		static int Main(string[] args)  {

			Console.WriteLine("Hello");
			new GeonDownLoaderMain(args);
			// When the constructor failed, the result is returned at once without entering a
			// message loop.
			if (FSuccess != -1)
				Application.Run();
			return FSuccess;
		}
		
		public GeonDownLoaderMain(string[] args) {
			String ScriptFile = "DownloadScript.txt";
			int iPortNumber = TCommSettings.DefaultPort;
			int iBaudRate = TCommSettings.DefaultBaud;

			FConsoleArgs = args;

			try {
				// first argument path to download script
				if (args.Length > 0){
					ScriptFile = args[0];
				}
				// second argument port number
				if (args.Length > 1)  {
					// A non-numeric port or baud throws here and is caught below, giving -1.
					iPortNumber =  Convert.ToInt32(args[1]);
				}

				// third argument baud rate
				if (args.Length > 2) {
					iBaudRate = Convert.ToInt32(args[2]);
				}

				// create script engine and begin processing
				FScriptEngine = new TScriptEngine(ScriptFile,iPortNumber,iBaudRate);
				FScriptEngine.OnFinished += new ParamLessDelegate(FScriptEngine_OnFinished);
				FScriptEngine.DoNextCommand();
			} catch (Exception e) {
				Console.WriteLine(e.Message);
				FSuccess = -1;
				Application.Exit();
			}
		}

		private void FScriptEngine_OnFinished() {
			if (FScriptEngine.Success) {
				FSuccess = 0;
			} else { 
				FSuccess = -1;
			}
			Application.Exit();
		}
	}
	
}
