/*
 * Tests DorveRel's SerialPort over socat pairs: a failed reopen clears connected, and GetByte sets
 * its timedOut flag.
 */
using System;
using System.Threading;
using DorveRel;
using Xunit;

namespace Tests
{
	public class SerialPortTests
	{
		[Fact]
		public void FailedOpenLeavesItDisconnected()
		{
			using (new Peer("socat", Peer.NullModem, 21, 22))
			{
				SerialPort port = new SerialPort();
				Assert.True(port.Open(21, 9600));
				Environment.SetEnvironmentVariable("COM23", null);
				Assert.False(port.Open(23, 9600));
				Assert.False(port.connected);
			}
		}

		[Fact]
		public void SendsStringsAndWaitsForBytes()
		{
			using (new Peer("socat", Peer.NullModem, 24, 25))
			{
				SerialPort a = new SerialPort(), b = new SerialPort();
				Assert.True(a.Open(24, 9600) && b.Open(25, 9600));
				Assert.True(a.SendString("t?"));
				// Gives socat time to pass both bytes before GetByte's 100 ms window starts.
				Thread.Sleep(200);
				Assert.Equal((byte)'t', b.GetByte());
				Assert.False(b.timedOut);

				// The test expects Flush to drop the waiting '?', so GetByte times out and returns
				// 0.
				b.Flush();
				Assert.Equal(0, b.GetByte());
				Assert.True(b.timedOut);
			}
		}
	}
}
