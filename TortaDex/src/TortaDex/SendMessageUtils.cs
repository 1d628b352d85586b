/*
 * Delivers Windows messages to the main window of each process with a given name. A message can be
 * plain, or it can carry a string in a COPYDATASTRUCT, and such strings are unpacked on the
 * receiving side from a Message's LParam. Target processes are looked up again on each call.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace TortaDex
{
	internal class SendMessageUtils
	{
		/// <summary>
		/// General external function to send a message to other applications
		/// </summary>
		[System.Runtime.InteropServices.DllImport("user32.dll", CharSet=System.Runtime.InteropServices.CharSet.Auto, SetLastError=true)]
		extern static IntPtr SendMessage (IntPtr hwnd, uint Msg, IntPtr wParam, IntPtr lParam);

		[System.Runtime.InteropServices.DllImport("user32.dll", CharSet=System.Runtime.InteropServices.CharSet.Auto, SetLastError=true)]
		extern static IntPtr PostMessage (IntPtr hwnd, uint Msg, IntPtr wParam, IntPtr lParam);

		
		public SendMessageUtils()
		{

		}

		/// <summary>
		/// With bBlocking set, SendMessage waits until each target window has handled the message.
		/// Otherwise PostMessage only queues the message and returns at once.
		/// </summary>
		public static void SendMsgToProcess(string sProcess, uint Msg, bool bBlocking)
		{
			Process[] aProcessArray;

			// The name is given without the .exe extension. When no process matches, the array is
			// empty and nothing is sent.
			aProcessArray = Process.GetProcessesByName(sProcess);
			
			foreach(Process aProcess in aProcessArray)
			{
				if(bBlocking)
				{
					SendMessage ( aProcess.MainWindowHandle, Msg, IntPtr.Zero,IntPtr.Zero);

				}
				else
				{
					PostMessage( aProcess.MainWindowHandle , Msg,IntPtr.Zero,IntPtr.Zero);
				}
			}
		}

		/// <summary>
		/// This typed overload casts the WindowsMessages.WM value to its numeric message id.
		/// </summary>
		public static void SendMsgToProcess(string sProcess, WindowsMessages.WM Msg, bool bBlocking)
		{
			SendMsgToProcess(sProcess, (uint)Msg, bBlocking);
		}

		public static bool SendMsgToAll(uint Msg, bool bBlocking)
		{
		
			return true;
		}


		[StructLayout(LayoutKind.Sequential)]
		public struct COPYDATASTRUCT
			{
			public IntPtr dwData;         //any value 
			public int    cbData;   //size of lpData
			public IntPtr lpData;    //data structure
			}


		[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi)]
		public struct INTERWNDMESSAGE
			{
			public uint  Message;			//Message of this struct
			public char[] msgString;		//String to send
			}


		/// <summary>
		/// The string is copied as ANSI into COM task memory, and the structure that points to it
		/// goes into a second block. The caller's window handle travels as wParam.
		/// </summary>
		public static bool SendStringToProc(string sProcess, string StringToSend, IntPtr myhandle, uint MessageValue)
		{


			COPYDATASTRUCT CopyDataToSend;
			CopyDataToSend.dwData = (IntPtr)2457;  //some random #
				
			StringToSend = StringToSend + '\0'; 
				

			CopyDataToSend.cbData = StringToSend.Length + 1;
				//getting length of the string.

				CopyDataToSend.lpData = Marshal.StringToCoTaskMemAnsi(StringToSend);

			IntPtr cdsPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(CopyDataToSend));
				Marshal.StructureToPtr(CopyDataToSend, cdsPtr, true);

			Process[] aProcessArray;

			aProcessArray = Process.GetProcessesByName(sProcess);
			foreach(Process aProcess in aProcessArray)
			{
				// SendMessage returns only after the receiving window has processed the message.
				// That is why both blocks can be freed right after the loop; freeing them earlier
				// would leave the receiver reading released memory.
				SendMessage ( aProcess.MainWindowHandle,MessageValue, myhandle, cdsPtr);
				
			}
			Marshal.FreeCoTaskMem(CopyDataToSend.lpData);
			Marshal.FreeCoTaskMem(cdsPtr);

			return true;
		}

		public static string GetStringMessage(ref Message msg)
		{
			// LParam points at the COPYDATASTRUCT. The ANSI text is read up to its first null,
			// which the sender appends.
			COPYDATASTRUCT cds = (COPYDATASTRUCT)Marshal.PtrToStructure(msg.LParam, typeof(COPYDATASTRUCT));
			return Marshal.PtrToStringAnsi(cds.lpData);			
		}

		public static INTERWNDMESSAGE GetIMsgMessage(ref Message msg)
		{
		
			COPYDATASTRUCT cds = (COPYDATASTRUCT)Marshal.PtrToStructure(msg.LParam, typeof(COPYDATASTRUCT));
			INTERWNDMESSAGE aMessage = (INTERWNDMESSAGE)Marshal.PtrToStructure(cds.lpData, typeof(INTERWNDMESSAGE));
			return aMessage;
		}

	}
}
