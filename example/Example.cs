using System;
using System.Text;
using System.Threading;

namespace NS_ComDev.Example
{
	/// <summary>
	/// Example.exe PORT TEXT [LOGFILE]: sends TEXT on PORT at 9600 8N1 with the debug log on and
	/// prints what came back as hex.
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length < 2)
			{
				Console.Error.WriteLine("usage: Example.exe PORT TEXT [LOGFILE]");
				return 1;
			}
			ComDev port = new ComDev(args[0], 9600, System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One);
			port.DebugMode = true;
			if (args.Length > 2)
			{
				port.LogFileName = args[2];
			}
			port.Open();
			byte[] msg = Encoding.ASCII.GetBytes(args[1]);
			Console.WriteLine("sent " + port.Send(msg, msg.Length) + " bytes");
			Thread.Sleep(500);
			int len = 0;
			byte[] reply = port.Recv(ref len);
			Console.WriteLine("received " + len + " bytes: " + BitConverter.ToString(reply, 0, len).Replace("-", " "));
			port.Close();
			return 0;
		}
	}
}
