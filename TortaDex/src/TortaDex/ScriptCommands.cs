/*
 * Turns script lines into commands: ParseCommand splits a line into its non-empty words, and
 * GetCommandId matches one word against a table of tilde-prefixed names, ignoring case, so that
 * the table position plus one gives the TCommandIds value.
 */
using System;
using System.Collections;

namespace TortaDex {

	/// <summary>
	/// Values follow declaration order from zero, and scNotACommand means no match. Every later
	/// member must stay aligned with CommandNames.
	/// </summary>
	public enum TCommandIds {scNotACommand, // 0
                             scSetBaud,
                             scDelay,
                             scWaitForMsg,
                             scTestExist,
                             scDownload,  // 5
                             scMessage,
                             scAutoBaud,
                             scComment,
                             scResumeOnError,
                             scCancelOnError, // 10
							 scAppBase,
							 scVerifyChecksum,
							 scDlcon,
							 scRetry,  // 15
							 scExpectEcho,
                             scCheckPorts,
                             scSetStopBits,
                             scWelterexPassthru,
                             scWelterexPassthruSuccess // 20
                             }; 


	public class ScriptCommands  {

		/// <summary>
		/// Entry i names command id i + 1, so inserting or reordering a name shifts every id after
		/// it. "~#" maps to scComment.
		/// </summary>
		private static string[] CommandNames = {	"~SetBaud",
			                                        "~Delay",
 			                                        "~WaitForMsg",
			                                        "~TestExist",
                                                    "~Download",
			                                        "~Message",
			                                        "~AutoBaud",
			                                        "~#",
			                                        "~ResumeOnError",
			                                        "~CancelOnError",
		                                            "~AppBase",
													"~VerifyChecksum",
													"~Dlcon",
													"~Retry",
													"~ExpectEcho",
                                                    "~CheckPorts",
													"~SetStopBits",
                                                    "~WelterexPassthru",
                                                    "~WelterexPassthruSuccess"
};

		public ScriptCommands () {
		}

		public static TCommandIds GetCommandId(string Command) {
			int i;

			TCommandIds aCommand = TCommandIds.scNotACommand;

			// This is a linear, case-insensitive search where the first equal name wins. For
			// example, "~delay" matches index 1 and yields scDelay.
			for ( i=0; i<CommandNames.Length; i++) {
				if (String.Compare(Command,CommandNames[i],true) == 0) {
					aCommand = (TCommandIds) (i + 1);
					break;
				}
			}
			return aCommand;
		}
	  
		public static string[] ParseCommand(string Command) {
			// Spaces and commas both separate words. A run of separators leaves empty strings,
			// which the loop drops, so "~Delay  100," gives {"~Delay", "100"}.
			string[] StringArray = Command.Split(' ',',');

			ArrayList resultList = new ArrayList(StringArray.Length);
			for (int i=0;i<StringArray.Length;i++) {
				if (StringArray[i] != String.Empty) {
					resultList.Add(StringArray[i]);
				}
			}

			return resultList.ToArray(typeof(string)) as string[];
		}
	}
}
