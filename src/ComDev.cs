/*
 * Wraps a serial port to send and receive raw byte buffers, and can append a hex dump of each
 * transfer to a log file. Send and both Recv overloads pass their data to writeLog, which does
 * nothing unless DebugMode is set. The port must be opened first; otherwise Send returns 0 and
 * Recv returns an empty array.
 */
using System;
using System.IO;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace NS_ComDev
{
	public class ComDev : System.IO.Ports.SerialPort
	{
		private bool debug_;
		private string logfile;
		
		public bool DebugMode
		{
			get
			{
				return debug_;
			}
			set
			{
				debug_ = value;
			}
		}
		public string LogFileName
		{
			get
			{
				return logfile;
			}
			set
			{
				// An empty name is ignored, so the previous file name is kept.
				if (Operators.CompareString(value, "", false) != 0)
				{
					logfile = value;
				}
			}
		}
		
		public ComDev() :
				base()
		{
			debug_ = false;
			logfile = "log.txt";
		}
		
		public ComDev(string portName, int baudRate, System.IO.Ports.Parity parity, int dataBits, System.IO.Ports.StopBits stopBits)
		{
			debug_ = false;
			logfile = "log.txt";
			this.PortName = portName;
			this.BaudRate = baudRate;
			this.Parity = parity;
			this.DataBits = dataBits;
			this.StopBits = stopBits;
		}
		
		public int Send(Byte[] msg, int l)
		{
			if (!IsOpen)
			{
				return 0;
			}
			
			// Clearing both buffers drops any unread reply and pending output before the new
			// message goes out.
			DiscardInBuffer();
			DiscardOutBuffer();
			this.DtrEnable = true;
			this.RtsEnable = true;
			
			int sent = 0;
			// If l exceeds WriteBufferSize, nothing is written and 0 is returned, but the message
			// is still logged.
			if (WriteBufferSize >= l)
			{
				Write(msg, 0, l);
				sent = l;
			}
			writeLog("send: ", msg, l);
			return sent;

		}
		
		public byte[] Recv(ref int len)
		{
			byte[] ret;
			len = 0;
			ret = new byte[0];
			
			if (IsOpen == true)
			{
				// Takes only the bytes already buffered, without waiting. For example, with 5
				// bytes waiting, len becomes 5 and a 5-byte array is returned.
				len = BytesToRead;
				if (len > 0)
				{
					ret = new byte[len];
					Read(ret, 0, len);
				}
			}
			writeLog("Recv: ", ret, len);
			return ret;
			
		}
		
		public byte[] Recv()
		{
			int len = 0;
			byte[] ret;
			ret = new byte[0];

			if (IsOpen == true)
			{
				len = BytesToRead;
				if (len > 0)
				{
					ret = new byte[len];
					Read(ret, 0, len);
				}
			}
			writeLog("Recv: ", ret, len);
			return ret;
		}

		
		private void writeLog(string msg, byte[] log, int loglen)
		{
			if (debug_ == false)
			{
				return;
			}
			
			for (int i = 0; i < loglen; i++)
			{
				// Pads single-digit values, so byte 10 logs as "0A ".
				if (log[i] < 16)
				{
					msg = msg + "0" + Conversion.Hex(log[i]) + " ";
				}
				else
				{
					msg = msg + Conversion.Hex(log[i]) + " ";
				}
			}
			
			// Any failure to write the log is swallowed, so logging never breaks a transfer.
			try
			{
				using (FileStream fs_log = new FileStream(logfile, FileMode.Append))
				using (StreamWriter sw_log = new StreamWriter(fs_log))
				{
					sw_log.Write(DateAndTime.Now.ToString() + "    " + msg + "\r\n");
				}
			}

			catch (Exception)
			{
			}

		}
	}
}
