namespace SolreVan
{
	using System;
	using System.IO;
	using System.Xml;
	using System.Xml.Serialization;
	using TortaDex;

	/// <summary>
	/// Basic Serial port configuration class
	/// </summary>
	public class TCommSettings:ICommSettings
	{
		public static int DefaultPort{ get { return 1; } }
		public static int DefaultBaud{ get { return 19200; } }
        /// <summary>
	    /// Common setup values with eight data bits, one stop bit, no parity
	    /// </summary>
	    /// <param name="Port">Port Number</param>
	    /// <param name="Baud">Baud Rate</param>
		public void SetStandard(int Port, int Baud)
		{
			dataBits = 8;
			stopBits = StopBits.one;
			parity = Parity.none;
			port = Port;
			baudRate = Baud;
		}
		public int port = DefaultPort;
		public int baudRate = DefaultBaud;
		public Parity parity = Parity.none;
		public int dataBits = 8;
		public StopBits stopBits = StopBits.one;

		/// <summary>
		/// Loads a com port setting from a stream as XML
		/// </summary>
		/// <param name="s">Stream to load from</param>
		/// <returns>Valid Comm port settings, null if stream invalid.</returns>
		public static TCommSettings LoadFromXML(Stream s)
		{
			return LoadFromXML(s, typeof(TCommSettings));
		}

		/// <summary>
		/// Loads a com port setting from a stream as XML with a specified type subclass of TCommSettings
		/// </summary>
		/// <param name="s">Stream to load from</param>
		/// <param name="t">Subclass of TCommSettings</param>
		/// <returns>Subclass Settings, null if stream invalid or not subclass of TCommSettings</returns>
		protected static TCommSettings LoadFromXML(Stream s, Type t)
		{
			XmlSerializer xser = new XmlSerializer(  t);
			try
			{
				XmlReaderSettings readerSettings = new XmlReaderSettings();
				readerSettings.DtdProcessing = DtdProcessing.Prohibit;
				readerSettings.XmlResolver = null;
				return (TCommSettings) xser.Deserialize(XmlReader.Create(s, readerSettings));
			}catch
			{return null;}
		}

		/// <summary>
		/// Saves a com port setting to a stream as XML
		/// </summary>
		/// <param name="s">Stream to save to</param>
		public void SaveAsXML(Stream s)
		{
			XmlSerializer xser = new XmlSerializer(this.GetType());
			xser.Serialize(s, this);
		}
	}

}
