using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Tests
{
	/// <summary>
	/// A null-modem pair of pseudo-terminals made by socat; COM{port} and COM{port + 1} point at
	/// its two ends.
	/// </summary>
	sealed class PtyPair : IDisposable
	{
		readonly Process socat;

		public PtyPair(int port)
		{
			string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			string a = Path.Combine(dir, "A"), b = Path.Combine(dir, "B");
			socat = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=" + a + " pty,raw,echo=0,link=" + b) { UseShellExecute = false });
			for (int i = 0; i < 100 && !(File.Exists(a) && File.Exists(b)); i++)
			{
				Thread.Sleep(50);
			}
			Environment.SetEnvironmentVariable("COM" + port, a);
			Environment.SetEnvironmentVariable("COM" + (port + 1), b);
		}

		public void Dispose()
		{
			socat.Kill();
			socat.WaitForExit();
		}
	}
}
