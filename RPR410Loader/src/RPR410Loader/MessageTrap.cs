using System;

namespace Raven.RPR410Loader
{
	#region MessageTrap

	/// <summary>
	/// Captures a block of characters from a stream of bytes.  The
	/// block starts with one of the configured start characters and
	/// ends with one of the configured end characters.
	/// </summary>
	internal sealed class MessageTrap
	{
		#region Ivars

		private System.Collections.ArrayList	endCharacters   = new System.Collections.ArrayList(0);
		private bool							foundEnd		= false;
		private bool							foundStart		= false;
		private System.Collections.ArrayList	startCharacters = new System.Collections.ArrayList(0);
		private System.Text.StringBuilder		trap			= new System.Text.StringBuilder(4);

		#endregion

		#region Methods

		/// <summary>
		/// Run the connected bytes through the trap.  It will scan
		/// looking for either run time configured START characters
		/// and configured END characters.  The trap will stop
		/// processin the characters as soon as it finds the END
		/// characters.  It is the responsibility of the caller
		/// to inspect the return value to find out where the trap
		/// left off.
		/// </summary>
		/// <param name="bytes">Bytes to process into captured trap.</param>
		/// <param name="count">Count of valid bytes in array to process.</param>
		/// <param name="index">Array index to start processing from.</param>
		/// <returns>
		/// The index at which to start processing bytes should the trap
		/// not have filled runnning this call over the stream of bytes.
		/// </returns>
		public int Process(byte[] bytes, int count, int index)
		{
			// Don't do anything if we already have a message except return index.
			if(!this.FoundEnd)
			{
				// Asume that the caller has done a check and does not need to know if no messages are grabbed.
				for(; index < count; index++)
				{
					char character = (char)bytes[index];

					if(this.FoundEnd)
					{
						if(!this.EndCharacters.Contains(character))
							break;

						trap.Append(character);
					}

					if(!this.FoundEnd)
					{
						if(this.FoundStart)
						{
							trap.Append(character);

							if(this.EndCharacters.Contains(character))
								foundEnd = true;
						}
						else if(this.StartCharacters.Contains(character))
						{
							trap.Append(character);
							foundStart = true;
						}
					}
				}
			}

			return index;
		}

		/// <summary>
		/// Clear out the collected trap.  And Start the trap recollecting
		/// bytes on the next process run.
		/// </summary>
		public void Reset()
		{
			this.foundEnd = false;
			this.foundStart = false;
			this.trap.Remove(0, this.trap.Length);
		}

		public override string ToString()
		{
			return (this.foundStart && this.foundEnd) ? this.trap.ToString() : string.Empty;
		}
		
		#endregion

		#region Properties

		/// <summary>
		/// Characters to look for as the block End.
		/// </summary>
		public System.Collections.ArrayList EndCharacters
		{
			get {return this.endCharacters;}
			set
			{
				if(value != null)
					this.endCharacters = value;
			}
		}

		/// <summary>
		/// Last call to Process() end command found.
		/// </summary>
		public bool FoundEnd
		{
			get {return this.foundEnd;}
		}

		/// <summary>
		/// Last call to Process() start command found.
		/// </summary>
		public bool FoundStart
		{
			get {return this.foundStart;}
		}

		/// <summary>
		/// Characters to look for as the block Start.
		/// </summary>
		public System.Collections.ArrayList StartCharacters
		{
			get {return this.startCharacters;}
			set
			{
				if(value != null)
					this.startCharacters = value;
			}
		}

		#endregion
	}

	#endregion
}
