namespace Raven.RPR410Loader.Engine
{
	#region Command

	/// <summary>
	/// Command's used to read and configure the loader library.
	/// </summary>
	internal enum Command
	{
		Searching		=	0,
		Details			=	1,
		Help			=	2,
		AuthCode		=	3,
		ConnectionBaud	=	4,
		DownloadBaud	=	5,
		NoMessages		=	6,
		Port			=	7,
		ProgressBar		=	8,
		AutoBaud		=	9,
		AutoDetect		=	10,
		CodeFile		=	11,
		Load			=	12,
		SerialNumber	=	13,
		Version			=	14,
		Authorize		=	15,
		DownloadFile	=	16,
		InstallList		=	17,
		Save			=	18
	}

	#endregion
}
