/*
 * Checks MCSerial over socat pseudo-terminal pairs: opening without a usable device, partial
 * reads, breaks, and behaviour after close.
 */
using System;
using System.Threading;
using MCSerialLoader;
using Xunit;

namespace Tests
{
	public class MCSerialTests
	{
		/// <summary>
		/// Polls at most 100 times at 20 ms, about two seconds, for count bytes, and returns
		/// however many are waiting.
		/// </summary>
		static int WaitFor(MCSerial serial, int count)
		{
			for (int i = 0; i < 100 && serial.serReadDataWaiting() < count; i++)
			{
				Thread.Sleep(20);
			}
			return serial.serReadDataWaiting();
		}

		[Fact]
		public void OpenFailsWithoutADevice()
		{
			MCSerial serial = new MCSerial();
			Environment.SetEnvironmentVariable("COM11", null);
			Assert.Equal(0, serial.serOpen(11, 9600));
			// Not a terminal: the port state can't be set, and what was opened is closed again.
			Environment.SetEnvironmentVariable("COM11", "/dev/null");
			Assert.Equal(0, serial.serOpen(11, 9600));
			Assert.Equal(0, serial.serSendData(new byte[] { 1 }, 1));
		}

		[Fact]
		public void SendsReadsAndCloses()
		{
			using (new Peer("socat", Peer.NullModem, 12, 13))
			{
				MCSerial a = new MCSerial(), b = new MCSerial();
				Assert.Equal(1, a.serOpen(12, 115200));
				Assert.Equal(1, b.serOpen(13, 115200));

				Assert.Equal(3, a.serSendData(new byte[] { 0x83, 0x00, 0x41 }, 3));
				Assert.Equal(3, WaitFor(b, 3));
				byte[] buffer = new byte[8];
				// Reads are capped both by size and by what is waiting: 2 of the 3 bytes, then the
				// last 1 even though 8 were allowed.
				Assert.Equal(2, b.serReadData(buffer, 2));
				Assert.Equal(1, b.serReadData(buffer, 8));
				Assert.Equal(0x41, buffer[0]);

				b.serSendData(new byte[] { 0x80 }, 1);
				Assert.Equal(1, WaitFor(a, 1));
				a.serSendBreak(10);
				Assert.Equal(1, a.serReadData(buffer, 8));
				Assert.Equal(0x80, buffer[0]);

				Assert.Equal(1, a.serClose());
				// After close, the byte b sends is neither counted nor read, and writes report 0.
				b.serSendData(new byte[] { 1 }, 1);
				Assert.Equal(0, a.serSendData(buffer, 1));
				Assert.Equal(0, WaitFor(a, 1));
				Assert.Equal(0, a.serReadData(buffer, 1));
				b.serClose();
			}
		}
	}
}
