/*
 * Gives managed code the kernel32 calls that open, configure, read, write and close a serial port.
 * DCB and COMMTIMEOUTS are laid out sequentially to match the native structures passed by
 * reference. A port is opened with CreateFile, set up through GetCommState/SetCommState and the
 * timeout calls, then read and written synchronously with a null overlapped pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace SolreVan
{
	/// <summary>
	/// The serial port calls of kernel32
	/// </summary>
	internal class Win32Com
	{
		/// <summary>
		/// The creation disposition passed to CreateFile; a COM port must already exist.
		/// </summary>
		public enum FileOpenModes : uint {OPEN_EXISTING = 3};

		public enum FileAttribute : uint {FILE_ATTRIBUTE_NORMAL = 0x80};

		/// <summary>
		/// Device control block, in the layout of the Windows DCB
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct DCB
		{
			public int DCBlength;
			public int BaudRate;
			/// <summary>
			/// Packs the native DCB bitfields into one uint, which is filled by init.
			/// </summary>
			public uint Flags;
			public ushort wReserved;
			public ushort XonLim;
			public ushort XoffLim;
			public byte ByteSize;
			public byte Parity;
			public byte StopBits;
			public byte XonChar;
			public byte XoffChar;
			public byte ErrorChar;
			public byte EofChar;
			public byte EvtChar;
			public ushort wReserved1;

			/// <summary>
			/// Sets the length and the flag bits: binary mode, parity check, CTS and DSR output
			/// flow control, DTR control (0-2), DSR sensitivity, transmit after XOFF, XON/XOFF
			/// output and input, RTS control (0-3)
			/// </summary>
			public void init(bool parity, bool outCts, bool outDsr, int dtr, bool inDsr, bool txc, bool xOut, bool xIn, int rts)
			{
				// The native call checks this length, so it must equal the marshalled size of the
				// struct.
				DCBlength = Marshal.SizeOf(typeof(DCB));
				// Bit 0, binary mode, is always set.
				Flags = 1;
				if (parity) Flags |= 1 << 1;
				if (outCts) Flags |= 1 << 2;
				if (outDsr) Flags |= 1 << 3;
				// dtr is masked to two bits at bits 4-5, and rts to two bits at bits 12-13. For
				// example, init(false, false, false, 1, false, false, false, false, 1) gives 1 |
				// 0x10 | 0x1000 = 0x1011.
				Flags |= (uint) (dtr & 3) << 4;
				if (inDsr) Flags |= 1 << 6;
				if (txc) Flags |= 1 << 7;
				if (xOut) Flags |= 1 << 8;
				if (xIn) Flags |= 1 << 9;
				Flags |= (uint) (rts & 3) << 12;
			}
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct COMMTIMEOUTS
		{
			/// <summary>
			/// Times in milliseconds, read and written together through GetCommTimeouts and
			/// SetCommTimeouts.
			/// </summary>
			public uint ReadIntervalTimeout;
			public uint ReadTotalTimeoutMultiplier;
			public uint ReadTotalTimeoutConstant;
			public uint WriteTotalTimeoutMultiplier;
			public uint WriteTotalTimeoutConstant;
		}

		/// <summary>
		/// SetLastError lets Marshal.GetLastWin32Error report the cause. On failure CreateFile
		/// returns the invalid handle value (-1), not zero.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError=true)]
		public static extern IntPtr CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode,
			IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

		[DllImport("kernel32.dll", SetLastError=true)]
		public static extern bool CloseHandle(IntPtr hObject);

		[DllImport("kernel32.dll", SetLastError=true)]
		public static extern bool GetCommState(IntPtr hFile, ref DCB lpDCB);

		[DllImport("kernel32.dll", SetLastError=true)]
		public static extern bool SetCommState(IntPtr hFile, ref DCB lpDCB);

		[DllImport("kernel32.dll", SetLastError=true)]
		public static extern bool GetCommTimeouts(IntPtr hFile, out COMMTIMEOUTS lpCommTimeouts);

		[DllImport("kernel32.dll", SetLastError=true)]
		public static extern bool SetCommTimeouts(IntPtr hFile, ref COMMTIMEOUTS lpCommTimeouts);

		/// <summary>
		/// With timeouts set, ReadFile can succeed with fewer bytes than asked, so
		/// lpNumberOfBytesRead must be checked.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError=true)]
		public static extern bool ReadFile(IntPtr hFile, byte[] lpBuffer, uint nNumberOfBytesToRead,
			out uint lpNumberOfBytesRead, IntPtr lpOverlapped);

		[DllImport("kernel32.dll", SetLastError=true)]
		public static extern bool WriteFile(IntPtr hFile, byte[] lpBuffer, uint nNumberOfBytesToWrite,
			out uint lpNumberOfBytesWritten, IntPtr lpOverlapped);

		[DllImport("kernel32.dll", SetLastError=true)]
		public static extern bool SetupComm(IntPtr hFile, uint dwInQueue, uint dwOutQueue);

		[DllImport("kernel32.dll", SetLastError=true)]
		public static extern bool PurgeComm(IntPtr hFile, uint dwFlags);
	}
}
