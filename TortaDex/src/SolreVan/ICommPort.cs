using System;

namespace SolreVan
{
	public delegate void TOnRxLineDelegate(object sender, string line);
	public delegate void TOnTxLineDelegate(object sender, string line);
	public delegate void TOnRxDataDelegate(object sender, byte[] data);
	public delegate void TOnTxDataDelegate(object sender, byte[] data);
	public delegate void TOnRxExceptionDelegate(object sender, Exception e);

	/// <summary>
	/// What opening a port tells of it
	/// </summary>
	public enum PortStatus {absent, available, unavailable};

	/// <summary>
	/// Configuration of a serial port
	/// </summary>
	public interface ICommSettings
	{
	}

	/// <summary>
	/// A serial port that hands what it receives and sends to its events
	/// </summary>
	public interface ICommPort
	{
		event TOnRxLineDelegate OnRxLineEvent;
		event TOnTxLineDelegate OnTxLineEvent;
		event TOnRxDataDelegate OnRxDataEvent;

		bool IsOpen { get; }
		ICommSettings Settings { get; }

		void Open();
		void Open(int Port, int Baud);
		void Close();
		void SendStringCRLF(string s);
	}
}
