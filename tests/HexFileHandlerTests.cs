/*
 * Exercises HexFileHandler end to end: Configure's file-name check, Analyze's record validation
 * and CRC, and Download against a bootloader process on a pseudo-terminal, which prints the CRC it
 * received.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DorveRel;
using Xunit;

namespace Tests
{
	public class HexFileHandlerTests
	{
		/// <summary>
		/// Builds one Intel HEX line whose last byte is the two's complement of the byte sum; for
		/// example, Record(0, 1) sums to 1 and gives ":00000001FF".
		/// </summary>
		static string Record(int addr, int type, params byte[] data)
		{
			int sum = data.Length + (addr >> 8) + (addr & 0xFF) + type + data.Sum(b => b);
			return ":" + data.Length.ToString("X2") + addr.ToString("X4") + type.ToString("X2") + BitConverter.ToString(data).Replace("-", "") + ((byte)-sum).ToString("X2");
		}

		static byte[] Bytes(int first, int count)
		{
			return Enumerable.Range(first, count).Select(i => (byte)i).ToArray();
		}

		static string WriteHex(params string[] lines)
		{
			// The name must start with the prefix that Configure accepts, and the GUID keeps each
			// test's file apart.
			string path = Path.Combine(Path.GetTempPath(), "SELLARIO_Ver_" + Guid.NewGuid().ToString("N") + ".hex");
			File.WriteAllLines(path, lines);
			return path;
		}

		[Fact]
		public void ConfigureTakesOnlyNamesWithTheVersionPrefix()
		{
			SerialPort port = new SerialPort();
			HexFileHandler handler = new HexFileHandler(null, null);
			Assert.True(handler.Configure("/tmp/SELLARIO_Ver_1.2.hex", ref port));
			Assert.False(handler.Configure("/tmp/Robot_Ver_1.2.hex", ref port));
		}

		[Fact]
		public void AnalyzeComputesTheCrcAndRefusesOtherLines()
		{
			SerialPort port = new SerialPort();
			HexFileHandler handler = new HexFileHandler(null, null);
			handler.Configure(WriteHex(Record(0, 0, Encoding.ASCII.GetBytes("123456789")), Record(0x10, 0, 0xFF, 0xFF), Record(0, 1)), ref port);
			Assert.True(handler.Analyze());
			Assert.Equal(0x4B37, handler.crc);

			// The second line lacks the leading colon, so Analyze must reject the file.
			handler.Configure(WriteHex(Record(0, 0, 1, 2), "0200000001FD"), ref port);
			Assert.False(handler.Analyze());
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void DownloadsThroughTheBootloader(bool alterCrc)
		{
			// Records before and after a type 2 record at the same offsets, a gap, and an odd-length
			// last data record.
			string file = WriteHex(Record(0x0000, 0, Bytes(1, 16)), Record(0x0010, 0, Bytes(17, 16)), Record(0x0040, 0, Bytes(33, 8)),
				Record(0, 2, 0x10, 0x00), Record(0x0000, 0, Bytes(41, 16)), Record(0x0010, 0, Bytes(57, 5)), Record(0, 1));
			using (Peer device = new Peer(Peer.Bootloader, "{0}", 31))
			{
				SerialPort port = new SerialPort();
				List<int> states = new List<int>();
				bool? passed = null;
				HexFileHandler handler = new HexFileHandler((state, percent) => states.Add(state), status => passed = status);
				Assert.True(port.Open(31, 115200));
				Assert.True(handler.Configure(file, ref port));
				Assert.True(handler.Analyze());
				ushort crc = handler.crc;
				if (alterCrc)
				{
					// Flipping one bit in each CRC byte makes the CRC sent differ from the one the
					// device prints for the data it received, so the device must report a failure.
					handler.crc ^= 0x0101;
				}
				handler.Download();
				port.Close();

				string said = device.Process.StandardOutput.ReadLine();
				// The bootloader prints other lines first, and only the one starting with crc is
				// checked.
				while (!said.StartsWith("crc"))
				{
					said = device.Process.StandardOutput.ReadLine();
				}
				Assert.Equal("crc " + crc.ToString("X4") + (alterCrc ? " failed" : " passed"), said);
				Assert.Equal(!alterCrc, passed);
				// State 3 is reported only on a passing CRC, and 0 comes from the progress
				// updates.
				Assert.Equal(alterCrc ? new[] { 0, 1, 2 } : new[] { 0, 1, 2, 3 }, states.Distinct());
			}
		}
	}
}
