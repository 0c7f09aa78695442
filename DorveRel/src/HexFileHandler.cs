/*
 * Reads an Intel-style hex file, computes a 16-bit CRC over its data bytes, and streams those
 * bytes to a bootloader over a serial port. Configure stores the file path and port and checks the
 * file name, and Analyze must run before Download because it fills fileLen and crc. ParseLine
 * writes into the shared record and baseAddr fields, which both passes read after each call.
 * Progress and the final outcome go out through the two delegates given to the constructor.
 */
using System;
using System.IO;
using System.Windows.Forms;
using MCSerialLoader;

namespace DorveRel
{
	public class HexFileHandler 
	{
		enum device
		{
			APP_START	= 0,
			/// <summary>
			/// Equals APP_PAGES times PAGE_SIZE: 480 * 256 = 122880.
			/// </summary>
			APP_END		= 122880,
			PAGE_SIZE 	= 0x100,
			APP_PAGES	= 480,
			BL_PAGES	= 32,
			PAGE_MASK	= 16776960
		};

		/// <summary>
		/// Reset to 0xFFFF by Analyze and compared in Download with the value the device returns.
		/// </summary>
		public ushort crc = 0xFFFF;
		
		/// <summary>
		/// Counts lines in Analyze; as a float, Download's progress division is not integer
		/// division.
		/// </summary>
		private float fileLen = 0;
		private string 	filePath;
		/// <summary>
		/// Set by type 2 records and added to the address of every later record.
		/// </summary>
		private uint 	baseAddr = 0;
		private string versionPrefix = "SELLARIO_Ver_";
		
		private SerialPort port;
		private DelegateDownloadStatus statusCallback;
		private DelegateDownloadComplete completionCallback;
		
		private hexRecordStruct record;

		public HexFileHandler(DelegateDownloadStatus statusDelegate, DelegateDownloadComplete completionDelegate)
		{
			statusCallback = statusDelegate;
			completionCallback = completionDelegate;
		}

		public bool Configure(string p_filePath, ref SerialPort p_port)
		{
			port = p_port;
			filePath = p_filePath;

			// The ordinal match is on the name without its extension; on a mismatch the port and
			// path are still stored.
			if (!Path.GetFileNameWithoutExtension(filePath).StartsWith(versionPrefix, StringComparison.Ordinal))
			{
				return false;
			}

			return true;
		}
		
		/// <summary>
		/// Two characters make one byte, so "0A1B" gives {0x0A, 0x1B}; an odd trailing character is
		/// dropped.
		/// </summary>
		private byte[] HexToByteArray(string hexString)
		{
			int i, j;
			byte[] retval = new byte[hexString.Length / 2];
			
			i = 0; j = 0;
			while (i < retval.Length)
			{
				retval[i] = Convert.ToByte(hexString.Substring(j, 2), 16);
				i++;
				j+=2;
			}

			return retval;
		}

		/// <summary>
		/// Layout is ':', 2 length chars, 4 address chars, 2 type chars, then data; Length - 11
		/// leaves off the 2 trailing checksum chars.
		/// </summary>
		private bool ParseLine(string recordString)
		{
			if (recordString.Length == 0 || recordString[0] != ':')
			{
				return false;
			}

			record.len =  Convert.ToByte(recordString.Substring(1, 2), 16);
			// Uses the base in force before this record, so a type 2 record does not shift its own
			// address.
			record.addr = baseAddr + Convert.ToUInt32(recordString.Substring(3, 4), 16);
			record.type = Convert.ToByte(recordString.Substring(7, 2), 16);

			if (record.type == 2)
			{
				// Appending "0" shifts the value left 4 bits, so a data field "1000" gives base
				// 0x10000.
				baseAddr = Convert.ToUInt32(recordString.Substring(9, recordString.Length - 11) + "0", 16);
			}
			else
			{
				record.data = HexToByteArray(recordString.Substring(9, recordString.Length - 11));
			}
			
			return true;
		}

		// CRC Algorithm is 16 Bit CRC Only.
		public bool Analyze()
		{
			// Reflected CRC-16 with polynomial 0xA001 and start 0xFFFF; 0xFF bytes are skipped, so
			// the 0xFF padding Download adds never changes the result.
			fileLen = 0;
			crc = 0xFFFF;
			
			using StreamReader srHexFile = new StreamReader(filePath);
			string rcdString = srHexFile.ReadLine();

			while(rcdString != null) 
			{
                fileLen++;
                // Returns false at the first line that does not start with ':'.
                if(!ParseLine(rcdString))
                {
                    srHexFile.Close();
                    return false;
                }
                
                if(record.type == 0)
                {
                    for(int i =0 ; i < record.len ; i++)
                    {
                        ushort data = record.data[i];
                        if (data != 0xFF)
                        {
                            crc ^= data;

                            for (int j = 0; j < 8; j++)
                            {
                                if ((crc & 1) != 0)
                                {
                                    crc >>= 1;
                                    crc ^= 0xA001;
                                }
                                else
                                {
                                    crc >>= 1;
                                }
                            }
                        }
                    }
                }
                rcdString = srHexFile.ReadLine();
            }
			srHexFile.Close();
			return true;
		}
		
		public void Download()
		{
			byte status = 0;
			uint waitCtr = 0;

			// An address command is sent only when a record does not directly follow the previous
			// one: address 0x100 with length 16, then 0x110, sends none.
			uint prevLen = 1;
			uint prevAddr = 1;

			ushort remuc;
			float rcdCtr = 0;
			
			using StreamReader srHexFile = new StreamReader(filePath);
			// Analyze leaves the base of the file's last type 2 record; the records are sent
			// from the start of the file, so from base 0.
			baseAddr = 0;
			
			port.SendByte((byte)commands.BL_ERASE);			//PLIS
			// Progress is reads / 480, so 240 reads report 50.
			while (status != (byte)commands.BL_SYNC)
			{
				statusCallback(0, (int)((waitCtr++ / 480f * 100)));
				status = port.GetByte();
			}
			
			statusCallback(1, -1);		//Erasing Memory Complete
			string rcdString = srHexFile.ReadLine();
			while(rcdString != null) 
			{
                ParseLine(rcdString);
                if(record.type == 0)
                {
                    if (record.addr != (prevAddr + prevLen))
                    {
                        port.SendByte((byte)commands.BL_SET_ADDR);	//PLAR
                        // The 24-bit address is sent high byte first.
                        port.SendByte((byte)(record.addr >> 16));
                        port.SendByte((byte)(record.addr >> 8));
                        port.SendByte((byte)(record.addr));
                        port.GetByte();
                    }

                    waitCtr = 0;
                    // Bytes go in pairs; length 5 sends (0,1) and (2,3), then byte 4 padded with
                    // 0xFF.
                    for (; waitCtr + 1 < record.len; waitCtr += 2)
                    {
                        port.SendByte((byte)commands.BL_WRITE);
                        port.SendByte(record.data[waitCtr]);
                        port.SendByte(record.data[waitCtr + 1]);
                        port.GetByte();

                    }
                    if (record.len % 2 != 0)
                    {
                        port.SendByte((byte)commands.BL_WRITE);
                        port.SendByte(record.data[waitCtr]);
                        port.SendByte(0xFF);
                        port.GetByte();
                    }
                    prevAddr = record.addr;
                    prevLen = record.len;
                }
                rcdCtr++;
                // Uses Analyze's line count, so 50 of 200 lines reports 25.
                statusCallback(0, (int)((rcdCtr / fileLen) * 100));
                rcdString = srHexFile.ReadLine();
            }
			srHexFile.Close();
			statusCallback(2, -1);		//Programming Complete


			//Crc Calculation
			port.SendByte((byte)commands.BL_VERIFY);
			status = 0;
			waitCtr = 0;
			while (status != (byte)commands.BL_SYNC)
			{
				statusCallback(0, (int)((waitCtr++ / 480f * 100)));
				status = port.GetByte();
			}

			// The device sends its CRC low byte first.
			remuc  = port.GetByte();
			remuc |= (ushort)(port.GetByte() << 8);

			// The device is told 0x01 on a match and 0x00 otherwise; status 3 is reported only on
			// a match.
			if (remuc == crc)
			{
				port.SendByte(0x01);
				statusCallback(3, -1);	//Crc Check	
				completionCallback(true);
			}
			else
			{
				port.SendByte(0x00);
				completionCallback(false);
			}
        }
    }
}
