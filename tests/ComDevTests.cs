/*
 * Runs ComDev against a socat pseudo-terminal pair so that whatever it writes or reads can be
 * checked from the other end through a plain SerialPort. The constructor starts socat and waits
 * for both links, opens the peer end at once and leaves dev closed, so each test opens dev itself
 * or, in ClosedPortSendsAndReceivesNothing, checks its behaviour while closed. Dispose tears
 * everything down in reverse. The helpers poll with a timeout rather than sleeping a fixed time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;
using Xunit;

namespace NS_ComDev.Tests
{
	/// <summary>
	/// Each test gets a socat null-modem pair in a temporary folder: ComDev opens one end, a plain
	/// SerialPort the other.
	/// </summary>
	public class ComDevTests : IDisposable
	{
		private readonly string folder;
		private readonly string log;
		private readonly Process socat;
		private readonly ComDev dev;
		private readonly SerialPort peer;

		public ComDevTests()
		{
			// A fresh GUID-named folder keeps each test's links and log apart from every other
			// test's.
			folder = Path.Combine(Path.GetTempPath(), "comdev-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			log = Path.Combine(folder, "debug.log");
			string a = Path.Combine(folder, "ttyA");
			string b = Path.Combine(folder, "ttyB");
			// raw and echo=0 make the ptys pass bytes unchanged and send nothing back on their
			// own.
			socat = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=" + a + " pty,raw,echo=0,link=" + b) { UseShellExecute = false });
			// socat creates the links asynchronously, and opening either end before they exist
			// would fail.
			WaitFor(() => File.Exists(a) && File.Exists(b));
			dev = new ComDev(a, 9600, Parity.None, 8, StopBits.One);
			peer = new SerialPort(b, 9600, Parity.None, 8, StopBits.One);
			peer.Open();
		}

		public void Dispose()
		{
			dev.Close();
			peer.Close();
			socat.Kill();
			socat.WaitForExit();
			// Runs last, once socat is gone, because the links and the log file live in this
			// folder.
			Directory.Delete(folder, true);
		}

		private static void WaitFor(Func<bool> condition)
		{
			Stopwatch watch = Stopwatch.StartNew();
			while (!condition())
			{
				// Fails the test after 20 seconds instead of letting it hang.
				Assert.True(watch.Elapsed < TimeSpan.FromSeconds(20), "timed out");
				Thread.Sleep(20);
			}
		}

		private byte[] PeerReceive(int count)
		{
			WaitFor(() => peer.BytesToRead >= count);
			// Reads everything waiting, which can be more than count.
			byte[] got = new byte[peer.BytesToRead];
			peer.Read(got, 0, got.Length);
			return got;
		}

		private void PeerSend(string text)
		{
			peer.Write(text);
			// Waits until the bytes reach dev, because Recv returns only what is already waiting.
			WaitFor(() => dev.BytesToRead >= text.Length);
		}

		private string LogText()
		{
			string[] lines = File.ReadAllLines(log);
			// Drops each line's prefix up to its first four spaces and joins the rest with "|".
			return string.Join("|", Array.ConvertAll(lines, line => line.Substring(line.IndexOf("    ") + 4)));
		}

		[Fact]
		public void OpenAppliesTheSettings()
		{
			// Opens the same pty as dev, which is still closed at this point.
			ComDev port = new ComDev(dev.PortName, 19200, Parity.Even, 7, StopBits.Two);
			port.Open();
			Assert.True(port.IsOpen);
			Assert.Equal(new object[] { 19200, Parity.Even, 7, StopBits.Two }, new object[] { port.BaudRate, port.Parity, port.DataBits, port.StopBits });
			port.Close();
			ComDev byName = new ComDev();
			byName.PortName = dev.PortName;
			byName.Open();
			Assert.True(byName.IsOpen);
			byName.Close();
		}

		[Fact]
		public void SendWritesTheMessageAndSetsTheLines()
		{
			dev.Open();
			byte[] msg = Encoding.ASCII.GetBytes("hello");
			Assert.Equal(5, dev.Send(msg, 5));
			Assert.Equal(msg, PeerReceive(5));
			Assert.True(dev.DtrEnable);
			Assert.True(dev.RtsEnable);
		}

		[Fact]
		public void RecvReturnsOnlyWhatIsWaiting()
		{
			dev.Open();
			int len = -1;
			Assert.Empty(dev.Recv(ref len));
			Assert.Equal(0, len);
			PeerSend("abc");
			Assert.Equal(Encoding.ASCII.GetBytes("abc"), dev.Recv(ref len));
			Assert.Equal(3, len);
			PeerSend("xy");
			Assert.Equal(Encoding.ASCII.GetBytes("xy"), dev.Recv());
			Assert.Empty(dev.Recv());
		}

		[Fact]
		public void DebugModeLogsEachMessageAsPaddedHex()
		{
			dev.DebugMode = true;
			dev.LogFileName = log;
			dev.Open();
			dev.Send(new byte[] { 10, 255 }, 2);
			PeerReceive(2);
			PeerSend("\u0001");
			dev.Recv();
			// Each byte is logged as two uppercase hex digits and a space, e.g. 10 and 255 give
			// "0A FF ".
			Assert.Equal("send: 0A FF |Recv: 01 ", LogText());
		}

		[Fact]
		public void ClosedPortSendsAndReceivesNothing()
		{
			int len = -1;
			Assert.Equal(0, dev.Send(new byte[] { 1 }, 1));
			Assert.Empty(dev.Recv(ref len));
			Assert.Equal(0, len);
			Assert.Empty(dev.Recv());
		}

		[Fact]
		public void OversizeMessageIsNotWrittenButIsLogged()
		{
			dev.DebugMode = true;
			dev.LogFileName = log;
			dev.Open();
			int size = dev.WriteBufferSize + 1;
			// One byte over WriteBufferSize gives 0, and the peer then receives only the 7.
			Assert.Equal(0, dev.Send(new byte[size], size));
			dev.Send(new byte[] { 7 }, 1);
			Assert.Equal(new byte[] { 7 }, PeerReceive(1));
			Assert.StartsWith("send: 00 00 ", LogText());
		}

		[Fact]
		public void SendDropsWhatWasReceivedBeforeIt()
		{
			dev.Open();
			PeerSend("old");
			// The "old" bytes waiting on dev are discarded, so only "new" comes back.
			dev.Send(new byte[] { 1 }, 1);
			PeerSend("new");
			Assert.Equal(Encoding.ASCII.GetBytes("new"), dev.Recv());
		}

		[Fact]
		public void LogNeedsDebugModeAndKeepsANonEmptyName()
		{
			dev.LogFileName = log;
			dev.Open();
			dev.Send(new byte[] { 1 }, 1);
			Assert.False(File.Exists(log));
			dev.DebugMode = true;
			// An empty name leaves the earlier log path in place.
			dev.LogFileName = "";
			dev.Send(new byte[] { 2 }, 1);
			Assert.Equal("send: 02 ", LogText());
		}
	}
}
