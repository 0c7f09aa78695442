using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace Tests
{
	/// <summary>
	/// The far end of the test's ports: a process that makes one link per port ({0}, {1} in its
	/// arguments) to a pseudo-terminal. COMn points at the link of port n while it runs.
	/// </summary>
	sealed class Peer : IDisposable
	{
		public const string NullModem = "pty,raw,echo=0,link={0} pty,raw,echo=0,link={1}";
		public static readonly string Bootloader = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bootloader");

		public readonly Process Process;

		public Peer(string file, string arguments, params int[] ports)
		{
			string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			string[] links = ports.Select(port => Path.Combine(dir, "COM" + port)).ToArray();
			Process = Process.Start(new ProcessStartInfo(file, string.Format(arguments, links)) { UseShellExecute = false, RedirectStandardOutput = true });
			for (int i = 0; i < 100 && !links.All(File.Exists); i++)
			{
				Thread.Sleep(50);
			}
			for (int i = 0; i < ports.Length; i++)
			{
				Environment.SetEnvironmentVariable("COM" + ports[i], links[i]);
			}
		}

		public void Dispose()
		{
			Process.Kill();
			Process.WaitForExit();
		}
	}
}
