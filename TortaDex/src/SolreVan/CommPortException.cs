using System;

namespace SolreVan
{
	/// <summary>
	/// Custom exception for the comm port.  Has new types to track other stuff.
	/// </summary>
	public class CommPortException:System.ApplicationException
	{
		public CommPortException(string desc) : base(desc)
		{
			
			}
		public CommPortException(Exception e)
			: base("Receive Thread Exception", e)
		{}
	}
}
