/*
 * Builds a binary flash image from Intel HEX text, checksums it, and packs lines reversibly for
 * transfer. ProcessHexLine validates each record and writes its data into a 0x200000-byte buffer
 * prefilled with 0xFF, at the record's address minus ApplicationBase, widening FImageEndIndex as
 * it goes. The hex helpers share the status field: the first bad digit sets a format error, and
 * each later conversion returns 0. All lines must be processed before the checksum, which only
 * reads up to FImageEndIndex.
 */
using System;
using System.IO;
using System.Text;


namespace TortaDex {

	/// <summary>
	/// Provides means to read hex files in a line by line manner
	/// pass line to ProcessHexLine in order to build binary image
	/// image is stored as bytes
	/// also methods to compress/decompress lines for image communication
	/// </summary>
	public class THexUtils {
		
		public enum HexRecordType {HEX_DATA_RECORD = 0,
			                       HEX_END_RECORD,
			                       HEX_BASE_RECORD,
			                       HEX_START_SEG_ADDR_RECORD,
			                       HEX_EXT_LINEAR_ADDR_RECORD,
			                       HEX_LINEAR_START_ADDR_RECORD};

		public enum HexStatus {HEX_OK = 0,
			                   HEX_RECORD_END,
			                   HEX_UNKNOWN_RECORD_TYPE,
			                   HEX_RECORD_FORMAT_ERROR,
			                   HEX_RECORD_CHECKSUM_ERROR,
			                   HEX_PROG_ERROR};



		/// <summary>
		/// Keeps the low 29 bits of an address. It is applied to ApplicationBase and to every data
		/// record address.
		/// </summary>
		private const uint PHYSICAL_ADDRESS_MASK = 0x1fffffff;
		private const string  ASCII_HEX   = "0123456789ABCDEF";
		
		private const uint CHECKSUM_ONES_COMP_OFFSET = 0x55555555;
		private const uint U32MAX = 4294967295;
		private const ulong BIT_33 = 0x100000000;
		
		
		private HexStatus FStatus;
		
		private byte[] FImage;
		
		private uint FExtLinearAddr;
		private uint FApplicationBase;
		private Int32 FImageEndIndex;
		
		public THexUtils() {
			FImage = new byte[0x200000];
			for(int i=0;i<FImage.Length;i++) {
				FImage[i] = 0xff;
			}

		}
		
		public HexStatus status { 
			get { return FStatus; }
			set { FStatus = value; }
		}
		
		/// <summary>
		/// base address when converting to binary
		/// </summary>
		public uint ApplicationBase {
			get { return FApplicationBase; }
			set {FApplicationBase = (PHYSICAL_ADDRESS_MASK & value);}
		}
		
		/// <summary>
		/// processes a line from the hex file
		/// converts to binary
		/// stores in image
		/// returns record type
		/// </summary>
		/// <param name="lineBuf"></param>
		/// <returns></returns>
		public HexRecordType ProcessHexLine(string lineBuf) {
			byte checksum;
			int index;
			
			int Length = 0;
			uint Offset = 0;
			HexRecordType RecordType = HexRecordType.HEX_BASE_RECORD;
			byte ByteToSet;
			
			status = HexStatus.HEX_OK;
			
			if (status == HexStatus.HEX_OK)  {
				// A record needs at least twelve characters and a leading colon. The byte count in
				// characters 1-2 then requires 11 + 2*count characters: colon, count, two address
				// bytes, type, data and checksum.
				if ((lineBuf.Length < 0xc) || (lineBuf[0] != ':'))
					status = HexStatus.HEX_RECORD_FORMAT_ERROR;
				else {
					Length = AsciiHexU8(lineBuf.Substring(1,2));
					if (lineBuf.Length < (Length+5)*2 + 1)
						status = HexStatus.HEX_RECORD_FORMAT_ERROR;
				}
			}
			if (status == HexStatus.HEX_OK) {
				checksum = 0;
				// All bytes from the count through the checksum must sum to zero, because byte
				// addition wraps. For ":0100000001FE", the sum 01+00+00+00+01+FE is 0x100, which
				// wraps to 0.
				for(index = 0;index < Length+5;index++) checksum += AsciiHexU8(lineBuf.Substring(index*2 + 1,2));
				if ((status == 0) & (checksum != 0))
					status = HexStatus.HEX_RECORD_CHECKSUM_ERROR;
			}
			if (status == HexStatus.HEX_OK)
				Offset = AsciiHexU16(lineBuf.Substring(3,4));
			// On any error, RecordType keeps its HEX_BASE_RECORD default, so callers must check
			// status and not the returned type.
			if (status == HexStatus.HEX_OK)
				RecordType = (HexRecordType) AsciiHexU8(lineBuf.Substring(7,2));
			
			if (status == HexStatus.HEX_OK) {
				switch(RecordType)  {
					case HexRecordType.HEX_EXT_LINEAR_ADDR_RECORD:
						FExtLinearAddr = AsciiHexU16(lineBuf.Substring(9,4));
						break;
					case HexRecordType.HEX_DATA_RECORD:
						uint Address;
						uint BufferOffset;
						// The 16-bit offset is added to the upper bits from the last extended
						// linear address record. For example, upper 0x0800, offset 0x0010 and
						// ApplicationBase 0x08000000 give image index 0x10. Data below
						// ApplicationBase is skipped without error.
						Address = ( (FExtLinearAddr<<0x10) + Offset) & PHYSICAL_ADDRESS_MASK;
						if ( !(Address < FApplicationBase)) {
							BufferOffset = Address - FApplicationBase;
							// FImageEndIndex is one past the highest byte written so far and never
							// shrinks. It bounds the checksum.
							if ( (BufferOffset + (uint)Length) > FImageEndIndex) {
								FImageEndIndex = (int)BufferOffset + Length;
							}
							for(index=0; index<Length; index++) {
								ByteToSet = AsciiHexU8(lineBuf.Substring(9+index*2,2));
								FImage[BufferOffset+(uint)index] = ByteToSet;
							}
						}
						break;
					case HexRecordType.HEX_END_RECORD:
					case HexRecordType.HEX_START_SEG_ADDR_RECORD:
					case HexRecordType.HEX_LINEAR_START_ADDR_RECORD:
					// End, start-address and segment-base records all set HEX_UNKNOWN_RECORD_TYPE.
					// The returned RecordType still tells them apart.
					default:
						// skip this
						status = HexStatus.HEX_UNKNOWN_RECORD_TYPE;
						break;
				}
			}
			return RecordType;
		}

		private byte AsciiHexU8(string input) {
			byte iIndex;
			byte iValue = 0;

			// Once status is no longer OK, the loop stops and the result is 0. For example, "1F"
			// yields (0x1 << 4) + 0xF = 0x1F.
			for (iIndex = 0; (status == 0) && (iIndex < 2); iIndex++) {
				iValue <<= (0x4);
				iValue += HexToBinary(input[iIndex]);
			}

			if ( status != HexStatus.HEX_OK) iValue = 0;
			return iValue;
		}


		private UInt16 AsciiHexU16(string input) {

			byte iIndex;
			UInt16 iValue = 0;

			for (iIndex = 0; (status == 0) && (iIndex < 4); iIndex++) {
				iValue <<= (0x4);
				iValue += HexToBinary(input[iIndex]);
			}
			if ( status != HexStatus.HEX_OK) iValue = 0;
			return iValue;
		}
		
		private UInt32 AsciiHexU32(string input) {
			byte iIndex;
			UInt32 iValue = 0;

			for (iIndex = 0; (status == 0) && (iIndex < 8); iIndex++) {
				iValue <<= (0x4);
				iValue += HexToBinary(input[iIndex]);
			}
			if ( status != HexStatus.HEX_OK) iValue = 0;
			return iValue;
		}
		


		private byte HexToBinary(char input) {
			byte iValue = 0;
			if (status == HexStatus.HEX_OK) {
				if (!Uri.IsHexDigit(input))
					status = HexStatus.HEX_RECORD_FORMAT_ERROR;
				else{
					input=Char.ToUpper(input);
					if (input <= '9')
						iValue = (byte) (input - '0');
					else
						iValue = (byte) ((input - 'A') + 10);
				}
			}
			return iValue;
		}


		/// <summary>
		/// Unlike HexToBinary, this leaves status alone and maps non-hex characters to 0.
		/// </summary>
		private int AsciiHexToInt(char character) {
			int iValue = 0;
			character = Char.ToUpper(character);
			if (Uri.IsHexDigit(character)) {
				if (character <= '9')
					iValue = character - '0';
				else
					iValue = (character - 'A') + 10;
			}
			return iValue;
		}
		
		/// <summary>
		/// takes a line from an 8 bit encoded hex file
		/// and returns a character string containing
		/// it in a 3/8 expanding compressed form
		/// </summary>
		/// <param name="line">line from 8 bit encoded hex file</param>
		/// <returns> 3/8 compressed line</returns>
		public string CompressTo64bitEncLine(string line) {
			int i, j;
			int temp0;
			int temp1;
			int temp2;

			StringBuilder sb = new StringBuilder(line.Length);
			sb.Length = sb.Capacity; // lets us use index 
			
			i=0;
			// Each group of three hex digits becomes two characters, each '0' plus a 6-bit value.
			// The third digit's low two bits go into bits 4-5 of the first character, and its high
			// two bits into bits 4-5 of the second. For "10A", 1+32 gives 'Q' and 0+32 gives 'P'.
			// Missing digits in a short final group count as 0.
			j=1; // ignore the ':'
			sb[i++] = '#';	
			while(j < line.Length) {
				temp1 = temp2 = 0;
				temp0 = AsciiHexToInt(line[j++]);
				if (j < line.Length) temp1 = AsciiHexToInt(line[j++]);
				if (j < line.Length) temp2 = AsciiHexToInt(line[j++]);
				temp0 += (temp2 & 0x03) << 4;
				temp1 += (temp2 & 0x0c) << 2;
				
				sb[i++] = (char) ('0' + temp0);
				sb[i++] = (char) ('0' + temp1);
			}
			
			sb.Length = i;
			return sb.ToString();
		}
		
		public string Uncompress64bitEncLine(string line) {
			char charA, charB;
			byte temp0, temp1;
			
			int i, j;

			StringBuilder sb = new StringBuilder(2*line.Length);
			sb.Length = sb.Capacity;
			// This reverses the packing. The pair "QP" gives 33 and 32, whose low nibbles are 1
			// and 0, and (33>>4 & 3) + (32>>2 & 0x0c) = 10 gives 'A', so "#QP" becomes ":10A".
			// Padding from a short group comes back as zeros.
			if (line[0] == '#') {
				i=0;j=1;
				sb[i++] = ':';
				while (j < line.Length) {
					charA = line[j++];
					charB = line[j];
					if (charB != '\0') j++; else charB = '0';
					temp0 = (byte) (charA - '0');
					temp1 = (byte) (charB - '0');
					sb[i++] = ASCII_HEX[(int) (temp0 & 0x0f)];
					sb[i++] = ASCII_HEX[(int) (temp1 & 0x0f)];
					sb[i++] = ASCII_HEX[(int) (((temp0>>4) & 0x03) + ((temp1>>2)&0x0c))];
				}
			} else {
				throw new Exception("Invalid line type");
			}
			sb.Length = i;
			return sb.ToString();
		}
		
		/// <summary>
		/// debugging use only - writes entire image
		/// </summary>
		public void WriteImage() {
			// OpenOrCreate does not truncate the file. The image is written from position 0, so it
			// overwrites an existing file from its start.
			FileStream fs = new FileStream("image.bin",FileMode.OpenOrCreate,FileAccess.Write);
			
			fs.Position = 0;
			for (int i=0; i<FImage.Length; i++) {
				fs.WriteByte(FImage[i]);
			}
			fs.Close();
		}
		
		/// <summary>
		/// a type of checksum used in PLX chips
		/// does uint32 addition but results in oneness complement
		/// </summary>
		/// <param name="value1"></param>
		/// <param name="value2"></param>
		/// <returns></returns>
		public uint OnesCompAdd(uint value1, uint value2) {
			uint sum = value2;

			// This is addition with an end-around carry: when the 32-bit sum would overflow, one
			// is added first. For example, 0xFFFFFFF0 + 0x20 gives 0x11.
			if (value1 > (U32MAX - sum))  {
				sum++;
			}

			sum += value1;

			return sum;
		}
		
		/// <summary>
		/// overlay onto the ones complement binary representation
		/// of the contents of the requested flash device instance
		/// </summary>
		/// <returns></returns>
		public uint ChecksumOnesCompliment32OnImage() {
			uint tempbyte1;
			uint tempbyte2;
			uint tempbyte3;
			uint tempbyte4;
			uint temp32;
			uint checksum = 0xAAAAAAAA;
			uint index = 0x14;

			while (index < FImageEndIndex) {
				// Whole words are taken while four bytes remain, with the lowest-index byte as the
				// low-order bits. A tail of one to three bytes is added byte by byte. For example,
				// with FImageEndIndex 0x1A, one word is taken at 0x14, then bytes 0x18 and 0x19.
				if (index < (FImageEndIndex - 3))  {
					tempbyte4 = FImage[index++];
					tempbyte3 = FImage[index++];
					tempbyte3 <<= 8; 
					tempbyte2 = FImage[index++]; 
					tempbyte2 <<= 16; 
					tempbyte1 = FImage[index++]; 
					tempbyte1 <<= 24; 

					// BIG endian
					temp32 = tempbyte1 + tempbyte2 + tempbyte3 + tempbyte4;

					checksum = OnesCompAdd(temp32,checksum); 
				}
				else {
					checksum = OnesCompAdd(FImage[index++],checksum); 
				}
			}
			checksum = ~checksum;
			return checksum;
		}

	}

}
