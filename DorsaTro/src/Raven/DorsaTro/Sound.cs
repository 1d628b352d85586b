/*
 * Wraps the Windows multimedia PlaySound call. It plays a wave file by path or a named system
 * sound, and the flags are combined bitwise.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;

namespace Raven.DorsaTro
{
	internal sealed class Sound
	{
		[DllImport("WinMM.dll", EntryPoint = "PlaySound")]
		public static extern bool Play(string iName, IntPtr iModule, Flags iFlags);

		[Flags]
		public enum Flags : uint
		{
			sync        =   0x0,        // sync (start sound, return when done)
			async       =   0x1,        // async (start sound, return immediately)
			nodefault   =   0x2,        // silence if fail
			memory      =   0x4,        // name points to a sound in memory
			loop        =   0x8,        // loop till stop or next sound
			nostop      =   0x10,       // don't stop a sound that is already playing
			purge       =   0x40,
			application =   0x80,
			nowait      =   0x2000,     // don't wait if the driver is busy

			//  sound is in registry/win ini
			alias       =   0x00010000,

			// playSound(fname) for .wav files
			filename    =   0x00020000,

			// name is a resource
			resource    =   0x00040004,

			// alias is a predefined sound identifier
			alias_id    =   0x00110000,
		}

		public static void PlayFile(string iName)
		{
			// A missing file is skipped before the native call, so it plays nothing and is not
			// replaced by the default sound. The call's return value is discarded.
			if (File.Exists(iName))
			{
				Play(iName, IntPtr.Zero, Flags.nowait | Flags.filename);
			}
		}

		public static void PlayEvent(string iName)
		{
			// The name is looked up as a sound alias, not as a file path. With nowait, no sound
			// plays if the driver is busy.
			Play(iName, IntPtr.Zero, Flags.nowait | Flags.alias);
		}
	}
}
