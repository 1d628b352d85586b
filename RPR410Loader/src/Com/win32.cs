/*
 * Declares Win32 serial-port plumbing: constants and kernel32 imports for opening a port with
 * CreateFile, reading and writing it synchronously, and setting its line settings and timeouts.
 * The settings go through two structs filled in managed code. Dcb packs its flag bits through
 * set-only properties. Callers typically get the current settings first, change the wanted fields,
 * then set them back. The Baud, Parity and StopBits enums hold the raw values that Dcb stores
 * directly.
 */
using System;
using System.Runtime.InteropServices;

namespace Raven.Com
{
	#region Win32

	internal struct Win32
	{
		// Access normally will be a combination of Read/Write
		public struct Access
		{
			/// <summary>
			/// These are the standard GENERIC_READ and GENERIC_WRITE bits, so OR them together
			/// (0xC0000000) to open a port both ways.
			/// </summary>
			public const uint Read  = 0x80000000;
			public const uint Write = 0x40000000;
		}

		// Mode is normally a combination of OpenExisting and Normal.
		public struct Mode
		{
			public const uint OpenExisting = 3;
			public const uint Normal       = 0x80;
		}

		public struct FileShare
		{
			public const uint Read  = 0x00000001;
			public const uint Write = 0x00000002;
		}
	
		/// <summary>
		/// CreateFile returns -1 on failure rather than zero, so compare its result with this, not
		/// with IntPtr.Zero.
		/// </summary>
		public static readonly IntPtr InvalidHandle = new IntPtr(-1);

		[DllImport("kernel32.dll")]
		public static extern
		bool CloseHandle(
			IntPtr hObject
			);

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern
		IntPtr CreateFile(
			string lpFileName, 
			uint dwDesiredAccess, 
			uint dwShareMode, 
			IntPtr lpSecurityAttributes,
			uint dwCreationDisposition, 
			uint dwFlagsAndAttributes, 
			IntPtr hTemplateFile
			);

		[DllImport("kernel32.dll")]
		public static extern
		bool GetCommState(
			IntPtr hFile,
			ref Dcb lpDCB
			);

		[DllImport("kernel32.dll")]
		public static extern
		bool GetCommTimeouts(
			IntPtr hFile,
			ref ComTimeouts lpComTimeouts
			);

		[DllImport("kernel32.dll")]
		public static extern 
		int GetLastError();

		/// <summary>
		/// With lpOverlapped as IntPtr.Zero the call is synchronous, and nNumberOfBytesRead can be
		/// below the requested count when the ComTimeouts read limits expire.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern
		bool ReadFile(
			IntPtr hFile, 
			byte[] lpBuffer, 
			uint nNumberOfBytesToRead, 
			out uint nNumberOfBytesRead, 
			IntPtr lpOverlapped
			);

		[DllImport("kernel32.dll")]
		public static extern
		bool SetCommState(
			IntPtr hFile,
			ref Dcb lpDCB
			);

		[DllImport("kernel32.dll")]
		public static extern
		bool SetCommTimeouts(
			IntPtr hFile,
			ref ComTimeouts lpComTimeouts
			);

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern
		bool WriteFile(
			IntPtr fFile, 
			byte[] lpBuffer, 
			uint nNumberOfBytesToWrite, 
			out uint lpNumberOfBytesWritten, 
			IntPtr lpOverlapped
			);

		#region DCB

		/// <summary>
		/// The struct is passed by ref to native calls and uses the default sequential layout, so
		/// the field order and the private reserved fields must stay as they are to keep each
		/// offset.
		/// </summary>
		public struct Dcb
		{
			public int  DcbLength;     /* sizeof(DCB)                     */
			public int  Baud;          /* current baud rate               */

			// fBinary: 1, fParity: 1, fOutxCtsFlow: 1, fOutxDsrFlow: 1,
			// fDtrControl: 2, fDsrSensitivity: 1, fTXContinueOnXoff: 1,
			// fOutX: 1, fInX: 1, fErrorChar: 1, fNull: 1, fRtsControl: 2,
			// fAbortOnError: 1, fDummy2: 16

			private int	PackedValues;

			private short Reserved1;   /* Not currently used              */
			public short XonLim;       /* Transmit X-ON threshold         */
			public short XoffLim;      /* Transmit X-OFF threshold        */
			public byte  ByteSize;     /* Number of bits/byte, 4-8        */
			public byte  Parity;       /* 0-4=None,Odd,Even,Mark,Space    */
			public byte  StopBits;     /* 0,1,2 = 1, 1.5, 2               */
			public byte  XonChar;      /* Tx and Rx X-ON character        */
			public byte  XoffChar;     /* Tx and Rx X-OFF character       */
			public byte  ErrorChar;    /* Error replacement char          */
			public byte  EofChar;      /* End of input character          */
			public byte  EvtChar;      /* Received Event character        */
			private short Reserved2;   /* Fill for now.                   */

			/// <summary>
			/// Each setter only ORs its bits in, so assigning false or a smaller value never clears
			/// a bit already set; the struct has to start from zero or from GetCommState output
			/// with that in mind.
			/// </summary>
			public bool	DoAbort { set {this.PackedValues  	|= (value ? 1 : 0) << 14;} }
			public bool	DoCts {set {this.PackedValues		|= (value ? 1 : 0) << 2;}}
			public bool	DoDsr {set {this.PackedValues		|= (value ? 1 : 0) << 3;}}
			public bool	DoErrorReplacement {set {this.PackedValues |= (value ? 1 : 0) << 10;}}
			/// <summary>
			/// The value is masked to two bits and shifted to bits 4-5, so Dtr.Handshake (2) gives
			/// 0x20.
			/// </summary>
			public byte	DtrType {set {this.PackedValues		|= (value & 3) << 4;}}
			public bool	EnableNullStripping {set {this.PackedValues |= (value ? 1 : 0) << 11;}}
			public bool	EnableParity {set {this.PackedValues |= (value ? 1 : 0) << 1;}}
			public bool	IsBinary { set {this.PackedValues |= (value ? 1 : 0);}}
			/// <summary>
			/// Bits 12-13 hold the RTS mode, so Rts.Toggle (3) gives 3 &lt;&lt; 12 = 0x3000.
			/// </summary>
			public byte	RtsType {set {this.PackedValues |= (value & 3) << 12;}}
			public bool UseDsrSensitivity {set {this.PackedValues |= (value ? 1 : 0) << 6;}}
			public bool	UseXin {set {this.PackedValues |= (value ? 1 : 0) << 9;}}
			public bool	UseXoff {set {this.PackedValues |= (value ? 1 : 0) << 7;}}
			public bool	UseXout {set {this.PackedValues |= (value ? 1 : 0) << 8;}}
		}

		#endregion

		public struct Dtr
		{
			public const byte Disable		= 0;
			public const byte Enable		= 1;
			public const byte Handshake		= 2;
		}

		// Timeout structure passed to SetCommTimeouts when setting communication port timeouts.	
		#region ComTimeouts
	
		public struct ComTimeouts 
		{  
			/// <summary>
			/// Fields follow the Win32 COMMTIMEOUTS order, in milliseconds. A read's total limit is
			/// ReadMultiplier times the bytes requested plus ReadConstant, so 10 and 100 for 50
			/// bytes allow 600 ms.
			/// </summary>
			public uint ReadInterval;	
			public uint ReadMultiplier;	
			public uint ReadConstant;		
			public uint WriteMultiplier;
			public uint WriteConstant;
		}

		#endregion

		public struct Rts
		{
			public const byte Disable		= 0;
			public const byte Enable		= 1;
			public const byte Handshake		= 2;
			public const byte Toggle		= 3;
		}
	}

	#endregion

	/// <summary>
	/// Each value is the literal bit rate, so a member can be cast straight into Dcb.Baud.
	/// </summary>
	internal enum Baud
	{
		_110	=	110,
		_300	=	300,
		_1200	=	1200,
		_2400	=	2400,
		_4800	=	4800,
		_9600	=	9600,
		_19200	=	19200,
		_38400	=	38400,
		_57600	=	57600,
		_115200	=	115200
	}

	internal enum Parity : byte
	{
		NoParity	=	0,
		OddParity	=	1,
		EvenParity	=	2,
		MarkParity	=	3,
		SpaceParity	=	4
	}

	/// <summary>
	/// These are encodings, not counts: Two is 2 but OnePointFive is 1.
	/// </summary>
	internal enum StopBits : byte
	{
		One				=	0,
		OnePointFive	=	1,
		Two				=	2
	}

}
