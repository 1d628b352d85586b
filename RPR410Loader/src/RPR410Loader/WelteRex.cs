/*
 * Wraps the native loader library's static entry points: link setup, programming a file, reading a
 * serial number, and registering message and progress callbacks. One static flag tracks whether
 * the library is set up. The static constructor initializes it on first use of the type.
 * Initialize and Release retry or tear down against that flag, so repeated calls do not repeat the
 * native call once it has succeeded.
 */
using System.Runtime.InteropServices;

namespace Raven.RPR410Loader
{
	#region WelteRex

	internal sealed class WelteRex
	{
		#region Ivars

		private static bool isInitialized;

		#endregion

		#region Ctor

		static WelteRex()
		{
			isInitialized = _Initialize();
		}

		/// <summary>
		/// Release is static, so finalizing any one instance tears down the library state shared by
		/// every caller.
		/// </summary>
		~WelteRex()
		{
			Release();
		}

		#endregion

		#region Interop

		[DllImport("load432s.dll", EntryPoint="Loader4Abort")]
		public extern static void Abort();
		[DllImport("load432s.dll", EntryPoint="Loader4ConfigureComms")]
		public extern static bool ConfigureComms(uint commPort, uint downloadBaud, uint connectionBaud);
		[DllImport("load432s.dll", EntryPoint="Load4DLLVersion")]
		public extern static string DllVersion();
		[DllImport("load432s.dll", EntryPoint="Loader4Initialize")]
		private extern static bool _Initialize();
		[DllImport("load432s.dll", EntryPoint="Loader4ProgramFile")]
		public extern static bool Download(string fileName, string authorization);
		[DllImport("load432s.dll", EntryPoint="Loader4EstablishLink")]
		public extern static bool EstablishLink(string fileName);
		[DllImport("load432s.dll", EntryPoint="Loader4GetPSN")]
		public extern static string GetSerialNumber(int deviceId);
		[DllImport("load432s.dll", EntryPoint="Loader4ResetCard")]
		public extern static bool SendReset();
		/// <summary>
		/// Native code keeps only a function pointer, so the caller must hold a reference to the
		/// delegate while it stays registered.
		/// </summary>
		[DllImport("load432s.dll", EntryPoint="Loader4SetOnClearMessage")]
		public extern static void SetMessageClear(MessageClearDelegate callback);
		[DllImport("load432s.dll", EntryPoint="Loader4SetOnMessage")]
		public extern static void SetMessage(MessageDelegate callback);
		[DllImport("load432s.dll", EntryPoint="Loader4SetOnProgressBarInit")]
		public extern static void SetProgressInitialize(ProgressInitializeDelegate callback);
		[DllImport("load432s.dll", EntryPoint="Loader4SetOnProgressBarUpdate")]
		public extern static void SetProgressUpdate(ProgressUpdateDelegate callback);
		[DllImport("load432s.dll", EntryPoint="Loader4WrapUp")]
		private extern static bool _Release();

		#endregion

		#region Callback Delegates

		public delegate void MessageClearDelegate();
		public delegate void MessageDelegate(string message);
		public delegate void ProgressInitializeDelegate(int max);
		public delegate void ProgressUpdateDelegate(int position);

		#endregion

		#region Methods

		public static bool Initialize()
		{
			if(!isInitialized)
				isInitialized = _Initialize();

			return isInitialized;
		}

		/// <summary>
		/// The flag is cleared only when the native wrap-up succeeds. If it fails, the library
		/// counts as still initialized and false is returned. Calling this when nothing is
		/// initialized returns true without a native call.
		/// </summary>
		public static bool Release()
		{
			if(isInitialized)
				isInitialized = !_Release();

			return !isInitialized;
		}

		#endregion

		#region Properties

		/// <summary>
		/// This is an instance property over the static flag, so every instance reports the same
		/// shared state.
		/// </summary>
		public bool IsInitialized
		{
			get {return isInitialized;}
		}

		#endregion
	}

	#endregion
}
