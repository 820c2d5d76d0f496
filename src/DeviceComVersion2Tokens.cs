/*
 * Splits device replies into lines of space-separated tokens and supplies the waiting and error
 * handling that version-2 download classes build on. DeviceComVersion2Info.Start creates a fresh
 * tokenizer, subscribes to the stream's DataReceived and sends a command; DataReceivedComplete
 * feeds each incoming chunk to the tokenizer and pulses wait_object, on which WaitForLine and
 * WaitForTimeout block. Setting Abort also pulses wait_object so waiters wake and throw.
 * Subclasses call End, for instance in a finally block, to unsubscribe, and CheckErrors to turn
 * collected errors into a DeviceComParseException.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BranoRa
{
	// This class allows incoming strings to be parsed A line at a time.
	/// <summary>
	/// Class: DeviceComVersion2Tokens
	/// Purpose: This class performs line-by-line parsing of data received from a device.
	///			The line-by-line parsing separates tokens by spaces
	/// </summary>
	public class DeviceComVersion2Tokens
	{
		/// <summary>
		/// Text after the last newline, held until a later chunk completes the line.
		/// </summary>
		private string next_received;
		/// <summary>
		/// Completed lines, each already split into tokens; guarded by locking the list itself,
		/// which is also the monitor pulsed when lines are added.
		/// </summary>
		private List <string[]> received;
		public DeviceComVersion2Tokens()
		{
			next_received = "";
			received = new List<string[]>();
		}

		public int NumLines()
		{
			int retval;
			lock(received)
			{
				retval = received.Count();
			}
			return retval;
		}

		/// <summary>
		/// Returns 0 for a line not yet received instead of throwing.
		/// </summary>
		public int NumTokens( int line)
		{
			int retval;
			lock (received)
			{
				if (received.Count() > line)
					retval = received[line].GetLength(0);
				else
					retval = 0;
			}
			return retval;
		}
		/// <summary>
		/// Tokens are trimmed on the way out, so a trailing carriage return is removed; indexes out
		/// of range throw.
		/// </summary>
		public string GetToken(int line, int token)
		{
			string retval;
			lock (received)
			{
				retval = received[line][token].Trim();
			}
			return retval;
		}
		/// <summary>
		/// Rejoins the trimmed tokens with single spaces.
		/// </summary>
		public string GetLine(int line)
		{
			string retval;
			lock (received)
			{
				retval = "";
				for (int i = 0; i < received[line].GetLength(0); i++)
				{
					if (i > 0)
						retval += " ";
					retval += received[line][i].Trim();
				}
			}
			return retval;
		}
		/// <summary>
		/// Each byte becomes one char. At every newline the carried-over text plus the bytes up to
		/// and including it are trimmed and split on single spaces, so runs of spaces yield empty
		/// tokens. Bytes after the last newline carry over to the next call. Returns the bytes
		/// consumed through the last newline, 0 if none. Example: chunk "ok 1\nab" adds ["ok","1"],
		/// keeps "ab" and returns 5.
		/// </summary>
		public int Received(byte[] data, int offset, int size)
		{
			int start = 0;
			int last_newline_pos = -1;
			bool data_added = false;
			for (int i = 0; i < size; i++)
			{
				if (Convert.ToChar(data[i + offset]) == '\n')
				{
					string s = next_received;
					next_received = "";
					for (; start <= i; start++)
						s += Convert.ToChar(data[start + offset]);

					// split the string separated by "space character" to tokens
					string[] tok = s.Trim().Split(' ');
					// Split always returns at least one element, so this is true whenever any line
					// completed.
					if (tok.GetLength(0) > 0)
						data_added = true;
					lock (received)
					{
						received.Add(tok);
					}
					last_newline_pos = i;
				}
			}
			for (; start < size; start++)
				next_received += Convert.ToChar(data[start + offset]);
			if (data_added)
			{
				lock (received)
				{
					System.Threading.Monitor.PulseAll(received);
				}
			}
			return last_newline_pos + 1;
		}
	}

	public abstract class DeviceComVersion2Data
	{
		private bool aborted;
		private DeviceComVersion2 device;
		/// <summary>
		/// Monitor shared by the two wait methods, DataReceivedComplete and the Abort setter.
		/// </summary>
		protected object wait_object;

		private BranoRaStream stream;

		public abstract DeviceDownloadInfo Download(BranoRaStream stream, Cache<Type, DeviceDownloadInfo> cache);
		public DeviceComVersion2Data( DeviceComVersion2 device)
		{
			aborted = false;
			wait_object = new object();
			this.device = device;
			stream = null;
		}

		public virtual bool Abort
		{
			get { return aborted; }
			set { aborted = value; lock(wait_object){ System.Threading.Monitor.PulseAll(wait_object);}}
		}

		public DeviceComVersion2 Device
		{
			get { return device; }
		}

		public BranoRaStream Stream
		{
			get { return stream; }
			protected set { stream = value; }
		}
	}

	public abstract class DeviceComVersion2Info : DeviceComVersion2Data
	{
		private DeviceComVersion2Tokens tokens;
		private bool data_arrived;
		private BranoRaStreamDataReceivedEventHandler handler;

		private List<string> errors;

		public DeviceComVersion2Info(DeviceComVersion2 device) :
			base(device)
		{
			handler = new BranoRaStreamDataReceivedEventHandler(DataReceivedComplete);
			errors = new List<string>();
		}

		/// <summary>
		/// Null and empty messages are ignored.
		/// </summary>
		protected void AddError(string e)
		{
			if ((e != null) && (e.CompareTo("") != 0))
			{
				errors.Add(e);
			}
		}
		/// <summary>
		/// Joins all collected errors, each prefixed with a newline, into one
		/// DeviceComParseException.
		/// </summary>
		protected void CheckErrors()
		{
			if (errors.Count != 0)
			{
				string s = "";
				for (int i = 0; i < errors.Count; i++)
					s = s + "\n" + errors[i];
				Exception e = new DeviceComParseException(s);
				throw e;
			}
		}

		protected DeviceComVersion2Tokens Tokens
		{
			get { return tokens; }
		}
		/// <summary>
		/// Bytes already waiting are consumed before subscribing, so stale data is not parsed as
		/// the reply; subscribing before Send, both under the stream lock, puts the handler in
		/// place before any reply can arrive.
		/// </summary>
		protected void Start(byte[] data, int size)
		{
			tokens = new DeviceComVersion2Tokens();

			// Set handler for receipt
			lock (Stream)
			{
				Stream.Consume(Stream.NumReceivable());
				Stream.ClearTextBoxes();
				Stream.DataReceived += handler;
				Stream.Send(data, size);
			}
		}
		/// <summary>
		/// Waits until line index line exists. The timeout counts idle time only: the elapsed
		/// total, ticks divided by 10000 into milliseconds, resets whenever new lines arrive, so a
		/// long reply that keeps producing lines never times out; more than milliseconds without a
		/// new line throws DeviceComTimeoutException.
		/// </summary>
		protected void WaitForLine(int line, int milliseconds)
		{
			if (Abort)
				throw new Exception( "Abort signal while waiting for line of data from device.");
			int num_lines = tokens.NumLines();
			long dt_total = 0;
			while (line >= num_lines)
			{
				long start = DateTime.Now.Ticks;
				lock (wait_object)
				{
					if (line >= tokens.NumLines())
						System.Threading.Monitor.Wait(wait_object, milliseconds);
				}
				long end = DateTime.Now.Ticks;
				dt_total += (end - start) / 10000;
				int new_num_lines = tokens.NumLines();
				if (num_lines < new_num_lines)
					dt_total = 0;
				num_lines = new_num_lines;
				if (Abort)
					throw new Exception( "Abort signal while waiting for line of data from device.");
				if ((dt_total > milliseconds) && (new_num_lines <= line))
					throw new DeviceComTimeoutException("Timeout while waiting for download from device");
			}
		}
		/// <summary>
		/// Returns only after milliseconds pass with no data; any chunk with data resets the total,
		/// so while data keeps arriving it exits only through Abort.
		/// </summary>
		protected void WaitForTimeout(int milliseconds)
		{
			if (Abort)
				throw new Exception("Abort signal while waiting for line of data from device.");
			long dt_total = 0;
			do
			{
				lock (wait_object)
				{
					data_arrived = false;
				}
				long start = DateTime.Now.Ticks;
				lock (wait_object)
				{
					System.Threading.Monitor.Wait(wait_object, milliseconds);
				}
				long end = DateTime.Now.Ticks;
				dt_total += (end - start) / 10000;
				if (data_arrived)
					dt_total = 0;
				if (Abort)
					throw new Exception( "Abort signal while waiting for line of data from device.");
			} while (dt_total < milliseconds);
		}
		public void End()
		{
			lock (Stream)
			{
				Stream.DataReceived -= handler;
			}
		}
		/// <summary>
		/// Moves the chunk into the stream's ASCII view, flags arrival for WaitForTimeout,
		/// tokenizes it, then wakes every waiter.
		/// </summary>
		protected void DataReceivedComplete(object sender, byte[] data, int offset, int size)
		{
			lock (Stream)
			{
				Stream.MoveReceivedToAscii(size);
			}
			if (size > 0)
			{
				lock (wait_object)
				{
					data_arrived = true;
				}
			}
			tokens.Received(data, offset, size);
			lock (wait_object)
			{
				System.Threading.Monitor.PulseAll(wait_object);
			}
		}
		/// <summary>
		/// Splits FirmwareVersion on '.' and expects at least three parts. True when the third part
		/// contains "-T", the major number exceeds 5, or the major is 5 and the third part is at
		/// least 12. Examples: "5.0.12" true, "5.0.11" false, "5.1.3-T" true; non-numeric parts
		/// give false.
		/// </summary>
		public bool isNewFirmware(DeviceInfo di)
		{
			bool retval = false;
			int result;
			int major_num;
			int minor_num;
			string[] tok = di.FirmwareVersion.Split('.');
			if (tok[2].IndexOf("-T") > -1)
			{
				retval = true;
			}
			else
			{
				if (Int32.TryParse(tok[0], out result))
				{
					major_num = result;
					if (major_num > 5)
					{
						retval = true;
					}
					else if (major_num == 5)
					{
						if (Int32.TryParse(tok[2], out result))
						{
							minor_num = result;
							if (minor_num >= 12)
							{
								retval = true;
							}
						}
					}
				}
			}
			return retval;
		}
	}
}
