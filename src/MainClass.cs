/*
 * Bridges TCP clients to a serial device. Each accepted connection supplies one request, which is
 * written to the serial port, and the next chunk the port produces is sent back as the reply. Main
 * parses options, opens the port, starts a background receive thread, replays an optional hex init
 * file, and then accepts connections forever with one thread per client. The receive thread and
 * the senders share the port through a busy flag that is claimed under a lock. Every chunk read
 * from the port is appended to a shared list, and a sender matches its reply by list position.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.IO;
using System.IO.Ports;

namespace Tcp2Com
{
	class MainClass
	{
		/// <summary>
		/// Size of both the serial and the TCP receive buffers, so any single message is capped at
		/// this many bytes.
		/// </summary>
		private const int BUFFER_SIZE = 1024; 
		
		/// <summary>
		/// Defaults for the port and line settings; ParseArgs may overwrite them before
		/// InitSerialPort reads them.
		/// </summary>
		private static string  comPort  = "COM3";
		private static int     port     = 10001;
		private static int     baud     = 4800;
		private static Parity  parity   = Parity.None;
		private static int     dataBits = 8;
		private static StopBits stopBits= StopBits.Two;
		
		private static bool Dtr = true;
		private static bool Rts = true;
		
		private static string localAddress = "0.0.0.0";
		
		/// <summary>
		/// Shared by RxLoop and every sender; InitSerialPort replaces it each time the port is
		/// reopened.
		/// </summary>
		private static SerialPort p;
		/// <summary>
		/// Every received chunk is appended here and nothing is removed, so GetNextMessage can
		/// treat an index recorded before a write as the slot of the next arrival.
		/// </summary>
		private static List<byte[]> messages = new List<byte[]>();
		/// <summary>
		/// False while one thread owns the port; it is set false only inside WaitAndTakeCom under
		/// comLock and reset by FreeCom without the lock.
		/// </summary>
		private static bool comPortFree = true;
		private static object comLock = new object();
		/// <summary>
		/// Held for a whole write-and-wait exchange, so only one request awaits a reply at a time.
		/// </summary>
		private static object replyLock = new object();
		/// <summary>
		/// Only changes how RxLoop labels incoming data on the console: as a reply or as
		/// unsolicited data.
		/// </summary>
		private static bool awaitingMessage = false;
		
		/// <summary>
		/// The port name as given on the command line, kept so CheckSerialPort can fall back to it
		/// after trying another port.
		/// </summary>
		private static string origCom;

		/// <summary>
		/// RxLoop must be running before DoInitIfPresent, because init lines wait for replies that
		/// only RxLoop collects; ServerLoop never returns unless listening fails.
		/// </summary>
		public static void Main (string[] args)
		{
			ShowWelcome();
			if (!ParseArgs(args))
				return;
			
			if (!InitSerialPort())
				return;
			
			System.Console.WriteLine("Starting COM Rx Loop . . ."); 
			new Thread(RxLoop).Start();	
			System.Console.WriteLine("");
			
			DoInitIfPresent();
			
			System.Console.WriteLine("");
			
			ServerLoop();
		}
		
		public static void ShowWelcome()
		{
			System.Console.WriteLine("");
			System.Console.WriteLine("Tcp2Com v2.0 by Sample Author");
			System.Console.WriteLine("Designed for use with the Domotix system");
			System.Console.WriteLine("See www.domotix.example");
			System.Console.WriteLine("");
		}
		
		/// <summary>
		/// Reports failure as false instead of throwing, so CheckSerialPort can go on to try other
		/// ports.
		/// </summary>
		public static bool InitSerialPort()
		{
			System.Console.WriteLine(String.Format("Setting up with {0}\r\n {1} baud, parity {2}, {3} data bit(s), {4} stop bit(s)", comPort, baud, parity, dataBits, stopBits));
			try
			{
				p = new SerialPort(comPort,baud,parity,dataBits,stopBits);
				p.DtrEnable = Dtr;
				p.RtsEnable = Rts;
				
				System.Console.WriteLine("Opening com port " + comPort + " . . .");
				p.Open();
				return p.IsOpen;
			}
			catch (Exception e)
			{
				System.Console.WriteLine(String.Format("There was an error opening the specified com port {0}\r\n{1} - {2}\r\n{3}",comPort, e.Message, e.InnerException, e.StackTrace));
				return false;
			}
		}
		
		/// <summary>
		/// If reopening fails, it bumps the last digit of the name, for example COM3 becomes COM4
		/// and COM9 becomes COM10, and if that also fails it reopens the original name.
		/// </summary>
		public static void CheckSerialPort()
		{
			if (!p.IsOpen) 
			{
				System.Console.WriteLine("Com port was closed! Re-opening . . .");
				if (!InitSerialPort()) {
					System.Console.Write("Re-opening failed, trying next logical port . . . ");
					comPort = comPort.Substring(0, comPort.Length - 1) + (int.Parse(comPort.Substring(comPort.Length - 1, 1)) + 1).ToString();
					System.Console.Write(comPort);
					
					if (!InitSerialPort())
					{
						comPort = origCom;
						InitSerialPort();
					}
				}
			}
		}
		
		/// <summary>
		/// A failure to bind ends the program, while errors on an individual accept are logged and
		/// the loop keeps listening.
		/// </summary>
		private static void ServerLoop()
		{
			System.Console.WriteLine("Starting TCP Server . . .");
			TcpListener listener; 
			try
			{
				listener = new TcpListener(IPAddress.Parse(localAddress), port);
				listener.Start();   
			}
			catch (Exception e)
			{
				System.Console.WriteLine(String.Format("There was an error listening on the specified port {0}\r\n{1}", port, e.Message));
				return;
			}
			
			System.Console.WriteLine("");
			while ( true )       
			{
				try 
				{
					System.Console.WriteLine(String.Format("Tcp-Ls\t{0}", port));

					TcpClient client = listener.AcceptTcpClient(); 					
					System.Console.WriteLine(String.Format("Tcp-Cn\t{0}", client.Client.RemoteEndPoint));
					Thread clientThread = new Thread(new ParameterizedThreadStart(ClientThread));
		            
		            clientThread.Start(client);   
				}
				catch (Exception e)
				{
					System.Console.WriteLine(String.Format("There was an error on the listener\r\n{0}", e.Message));
					System.Console.WriteLine("Life goes on. Continuing . . .");
				}
			}
		}
		
		/// <summary>
		/// Polls every 100 ms with no timeout.
		/// </summary>
		private static void WaitForFreeCom()
		{
			while (!comPortFree)
				Thread.Sleep(100);
		}
		
		/// <summary>
		/// The lock makes the check and the claim one step; other callers block on the lock while
		/// this one waits for the flag.
		/// </summary>
		private static void WaitAndTakeCom()
		{
			lock (comLock)
			{
				WaitForFreeCom();
				comPortFree = false;
			}
		}
		
		private static void FreeCom()
		{
			comPortFree = true;
		}
		
		/// <summary>
		/// Owns the port while draining it, so a write cannot interleave with a read burst; the 150
		/// ms pause joins bytes with shorter gaps into one message, and the 250 ms pause after
		/// release gives senders a chance to take the port.
		/// </summary>
		private static void RxLoop()
		{
			byte[] buffer = new byte[BUFFER_SIZE];
			while (true)
			{
				WaitAndTakeCom();
				int byteCount = 0;
				
				//shortcut if the device sends and message and we haven't asked for one yet
				while (p.BytesToRead > 0 && byteCount < buffer.Length)
				{
					// The count is limited to the remaining buffer space, so a burst never
					// overruns the 1024-byte buffer.
					byteCount += p.Read(buffer, byteCount, Math.Min(p.BytesToRead, buffer.Length - byteCount)); 					
					Thread.Sleep(150); //give it time to send the next bits (if any)
				}
				
				if (byteCount > 0)
				{
					byte[] message = new byte[byteCount];
					Array.Copy(buffer, message, byteCount);
					
					if (!awaitingMessage)
					{
						ConsoleColor original = System.Console.ForegroundColor;
						System.Console.ForegroundColor = ConsoleColor.Green;
						System.Console.WriteLine("Rfx-Rx\t" + GetHexitsFromBytes(message, message.Length));	
						System.Console.ForegroundColor = original;
					}
					else
						System.Console.WriteLine("Com-Rx\t" + GetHexitsFromBytes(message, message.Length));
						
					lock (messages) messages.Add(message);					
					byteCount = 0;
				}
				
				FreeCom();
				Thread.Sleep(250);
			}
		}
		
		private static void SendCommand(byte[] command, int length)
		{
			WaitAndTakeCom();
			System.Console.WriteLine("Com-Tx\t" + GetHexitsFromBytes(command, length));
			p.Write(command, 0, command.Length);
			FreeCom();
		}
		
		private static byte[] SendCommandGetReply(byte[] command, int length)
		{
			return SendCommandGetReply(command, length, 2000);
		}
		
		/// <summary>
		/// The list count is recorded before the port is released, so the reply is whatever RxLoop
		/// appends next, even if that data was not caused by this command.
		/// </summary>
		private static byte[] SendCommandGetReply(byte[] command, int length, int timeoutMs)
		{
			lock (replyLock)
			{
				WaitAndTakeCom();
				CheckSerialPort();
				System.Console.WriteLine("Com-Tx\t" + GetHexitsFromBytes(command, length));
				p.Write(command, 0, command.Length);
				int messageCount = messages.Count;
				awaitingMessage = true;
				FreeCom();
				
				byte[] reply = GetNextMessage(messageCount, timeoutMs);
				
				awaitingMessage = false;
				
				return reply;
			}
		}
		
		/// <summary>
		/// For example, a timeout of 2000 ms gives 20 sleeps of 100 ms, about 2 s, before null is
		/// returned; on success it returns the first entry after the recorded count, not the newest
		/// one.
		/// </summary>
		private static byte[] GetNextMessage(int messageCount, int timeoutMs)
		{
			int retries = timeoutMs / 100;
			while (messages.Count == messageCount)
			{
				Thread.Sleep(100);
				retries--;
				if (retries == 0)
					return null;
			}
			
			lock (messages) return messages[messageCount];
		}
		
		/// <summary>
		/// Loops until at least one byte has been read; a socket that polls as readable with no
		/// data means the peer closed, which becomes an IOException; the 50 ms pauses let a request
		/// split across packets arrive as one message.
		/// </summary>
		private static byte[] GetMessageFromNetworkStream(NetworkStream ns)
		{
			byte[] buffer = new byte[BUFFER_SIZE];
			
			int byteCount = 0;
			while (byteCount == 0)
			{
				if (ns.Socket.Poll(0, SelectMode.SelectRead) && !ns.DataAvailable)
					throw new IOException("Client closed the connection");
				while (ns.DataAvailable && byteCount < buffer.Length)
				{
					byteCount += ns.Read(buffer, byteCount, buffer.Length - byteCount);
					Thread.Sleep(50); 
				}
				
				Thread.Sleep(50);
			} 
			
			byte[] message = new byte[byteCount];
			Array.Copy(buffer, message, byteCount);
			System.Console.WriteLine("Tcp-Rx\t" + GetHexitsFromBytes(message, message.Length));		
			
			return message;
		}
		
		/// <summary>
		/// Serves exactly one request and one reply per connection; any exception, including a
		/// closed connection, is printed and the client is still closed.
		/// </summary>
		private static void ClientThread(object tcpClient)
		{
			TcpClient client = (TcpClient)tcpClient;
			
			try
			{
				NetworkStream ns = client.GetStream();
				byte[] message = GetMessageFromNetworkStream(ns);
				byte[] reply   = SendCommandGetReply(message, message.Length);
				
				System.Console.WriteLine("Tcp-Tx\t" + GetHexitsFromBytes(reply, reply.Length));
				ns.Write(reply, 0, reply.Length);
			}
			catch (Exception e)
			{
				System.Console.WriteLine(e.Message);
			}
			client.Close();
		}
		
		/// <summary>
		/// Each line of the file holds colon-separated hex bytes, a line of "." pauses 500 ms, and
		/// blank lines are skipped; Trim also strips the carriage return left by splitting CRLF
		/// text on '\n'. Each line waits for a reply, which is then ignored.
		/// </summary>
		private static void DoInitIfPresent()
		{
			System.Console.WriteLine("Looking for local device init file at devinit.hex . . .");
			
			if (File.Exists("devinit.hex"))
			{
				System.Console.WriteLine("Init file found");
				using (StreamReader sr = new StreamReader("devinit.hex"))
				{
					string contents = sr.ReadToEnd();
					string[] lines = contents.Split('\n');
					foreach (string line in lines)
					{
						if (line.Trim() == ".")
						{
							Thread.Sleep(500);
						}
						else if (line.Trim() != "")
						{
							byte[] message = GetBytesFromHexits(line.Trim());
							System.Console.WriteLine(String.Format("Sending {0} byte init line", message.Length));
							SendCommandGetReply(message, message.Length);
						}
					}
					sr.Close();
				}
			}
			else 
				System.Console.WriteLine("No init file found");
		}
		
		/// <summary>
		/// For example, the bytes 0x0A and 0xFF with len 2 become "0A:FF", and the trailing colon
		/// is cut off by Substring.
		/// </summary>
		private static string GetHexitsFromBytes(byte[] bytes, int len)
		{
			string str = "";
			for (int i = 0; i < len; i++)
				str += Convert.ToString(bytes[i], 16).ToUpper().PadLeft(2, '0') + ":";
			
			str = str.Substring(0, str.Length - 1);
			
			return str;
		}

		/// <summary>
		/// Inverse of GetHexitsFromBytes: "0A:FF" becomes the bytes 0x0A and 0xFF; a part that is
		/// not hex makes Convert.ToByte throw.
		/// </summary>
		private static byte[] GetBytesFromHexits(string hex)
		{
			string[] hexes = hex.Split(':');
			byte[] message = new byte[hexes.Length];
			for (int i = 0; i < message.Length; i++)
				message[i] = Convert.ToByte(hexes[i], 16);
			
			return message;
		}
		
		/// <summary>
		/// Flags are matched exactly and later ones override earlier ones, so -utrx replaces any
		/// baud, data bit, parity and stop bit settings given before it, but not those given after
		/// it. A flag that takes a value reads the next argument, which is then also checked as a
		/// flag on the next pass. -? prints usage and returns false so Main exits.
		/// </summary>
		private static bool ParseArgs(string[] args)
		{
			for (int i = 0; i < args.Length; i++)
			{
				if (args[i] == "-?")
				{	
					ShowUsage();
					return false;
				}
				
				if (args[i] == "-c")
					comPort = args[i + 1];
				if (args[i] == "-A")
					localAddress = args[i + 1];
				if (args[i] == "-p")
					port = Int32.Parse(args[i + 1]);
				if (args[i] == "-b")
					baud = Int32.Parse(args[i + 1]);
				
				if (args[i] == "-nodtr")
					Dtr = false;
				if (args[i] == "-norts")
					Rts = false;
				
				if (args[i] == "-d")
					dataBits = Int32.Parse(args[i + 1]);
					
				if (args[i] == "-s2")
					stopBits = StopBits.Two;
				if (args[i] == "-s0")
					stopBits = StopBits.None;
				if (args[i] == "-s1")
					stopBits = StopBits.One;
				if (args[i] == "-s1.5")
					stopBits = StopBits.OnePointFive;
				
				if (args[i] == "-pn")
					parity = Parity.None;
				if (args[i] == "-pe")
					parity = Parity.Even;
				if (args[i] == "-pm")
					parity = Parity.Mark;
				if (args[i] == "-po")
					parity = Parity.Odd;
				if (args[i] == "-ps")
					parity = Parity.Space;
				
				if (args[i] == "-utrx")
				{
					baud = 38400;
					dataBits = 8;
					parity = Parity.None;
					stopBits = StopBits.One;
				}
			}
			
			// Recorded after all flags are applied, so it reflects the final -c value.
			origCom = comPort;
			
			return true;
		}
		
		private static void ShowUsage()
		{
			System.Console.WriteLine("usage: Tcp2Com.exe -c <com port or path>");
			System.Console.WriteLine("\r\nOptional arguents:");
			System.Console.WriteLine("\t-p <port number>" +
			                         "\r\n\t-b <baud rate> " +
			                         "\r\n\t-d <data bits> " +
			                         "\r\n\t-s2 Two stop bits " +
			                         "\r\n\t-s0 No stop bits " +
			                         "\r\n\t-s1 One stop bit " +
			                         "\r\n\t-s1.5 1.5 stop bits " +
			                         "\r\n\t-pn  No parity " +
			                         "\r\n\t-pe Even parity " +
			                         "\r\n\t-pm Mark parity " +
			                         "\r\n\t-po Odd parity " +
			                         "\r\n\t-ps Space parity " +
			                         "\r\n\t-nodtr Turn off Dtr " +
			                         "\r\n\t-norts Turn off Rts " +
			                         "\r\n\t-utrx Use settings for new low cost usb trx" +
			                         "\r\n");
		}
	}
}
