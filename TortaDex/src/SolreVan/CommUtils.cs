using System;
using System.Runtime.InteropServices;

namespace SolreVan
{
	public class CommUtils
	{	
		public static string PortName(int Port)
		{
			return "COM" + Port.ToString();
		}

		public static string AltPortName(int Port)
		{
			return @"\\.\COM" +  Port.ToString();
		}

		public static PortStatus IsPortAvailable(string port)
		{
            port = port.Remove(0, 3);
            return IsPortAvailable(Convert.ToInt32(port));
		}
		
		public static PortStatus IsPortAvailable(int Port)
		{
			/* 0xC0000000 = GENERIC_READ | GENERIC_WRITE
			   0 = DO NOT SHARE: THE CURRENT PROCESS WILL BE THE ONLY ONE THAT HAS ACCESS TO THE OPEN OBJECT
			   IntPtr.Zero = NO SECURITY ATTRIBUTES
			   3 = OPEN_EXISTING
			   0x40000000 = FILE_FLAG_OVERLAPPED */
			IntPtr handle = Win32Com.CreateFile(PortName(Port), 0xC0000000, 0, IntPtr.Zero, 3, 0x40000000, IntPtr.Zero);
			if(handle == (System.IntPtr) (-1))
			{
				if(Marshal.GetLastWin32Error() == 5)
				{
					return PortStatus.unavailable;
				}
				handle = Win32Com.CreateFile(AltPortName(Port), 0xC0000000, 0, IntPtr.Zero, 3, 0x40000000, IntPtr.Zero);
				if(handle == (System.IntPtr) (-1))
				{
					if(Marshal.GetLastWin32Error() == 5)
					{
						return PortStatus.unavailable;
					}else
					{
						return PortStatus.absent;
					}
				}
			}
			Win32Com.CloseHandle(handle);
			return PortStatus.available;
		}
	}
}
