/*
 * Runs the built bridge program end to end against a stub device process and checks its console
 * output and TCP behaviour. Each test creates a Bridge, which reserves a loopback port and starts
 * the stub on a temporary tty path, then calls Start with extra arguments. The test then waits on
 * text in the captured output or exchanges bytes over TCP. Dispose kills both processes and
 * deletes the directory, so every test gets fresh state.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Tcp2Com.Tests
{
	// Starts stubs/device on a fresh path and the built program against it, as a user would.
	class Bridge : IDisposable
	{
		/// <summary>
		/// Every Bridge gets its own temporary directory, which holds the tty path and is the
		/// program's working directory.
		/// </summary>
		public string Dir = Directory.CreateTempSubdirectory().FullName;
		public string Tty;
		public int Port;
		private Process device;
		private Process program;
		private StringBuilder output = new StringBuilder();

		public Bridge()
		{
			// Port 0 makes the OS assign a free loopback port; it is read back and released, so
			// the program can listen on it.
			TcpListener l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			Port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			string stub = Path.Combine(AppContext.BaseDirectory, "../../../../stubs/device");
			Tty = Path.Combine(Dir, "tty");
			device = Process.Start(stub, Tty);
			// Polls for up to 100 × 50 ms = 5 s until the stub has created the tty path.
			for (int i = 0; i < 100 && !File.Exists(Tty); i++)
				Thread.Sleep(50);
		}

		public void Start(string args)
		{
			// The per-test arguments are appended after the fixed ones, so a test can add flags
			// such as -s0 or -utrx.
			ProcessStartInfo info = new ProcessStartInfo("dotnet", String.Format("\"{0}\" -c {1} -A 127.0.0.1 -p {2} -nodtr -norts {3}",
				Path.Combine(AppContext.BaseDirectory, "Tcp2Com.dll"), Tty, Port, args));
			// Because of this, a devinit.hex written into Dir is picked up by the program.
			info.WorkingDirectory = Dir;
			info.RedirectStandardOutput = true;
			program = Process.Start(info);
			// The handler runs on another thread, so appends and reads share a lock on the
			// builder.
			program.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
			program.BeginOutputReadLine();
		}

		public string Output
		{
			get { lock (output) return output.ToString(); }
		}

		public string WaitFor(string text)
		{
			// Waits up to 300 × 50 ms = 15 s, then asserts, so a timeout fails with the full
			// output shown.
			for (int i = 0; i < 300 && !Output.Contains(text); i++)
				Thread.Sleep(50);
			Assert.Contains(text, Output);
			return Output;
		}

		public string WaitForExit()
		{
			Assert.True(program.WaitForExit(15000));
			// The parameterless wait also lets the asynchronous output handlers finish, so no
			// trailing lines are lost.
			program.WaitForExit();
			return Output;
		}

		public byte[] Send(byte[] message)
		{
			using (TcpClient client = new TcpClient("127.0.0.1", Port))
			{
				NetworkStream ns = client.GetStream();
				ns.ReadTimeout = 5000;
				ns.Write(message, 0, message.Length);
				byte[] reply = new byte[message.Length];
				ns.ReadExactly(reply);
				// A read of 0 bytes means the server closed the connection after replying; a
				// lingering connection hits the 5 s timeout and throws.
				Assert.Equal(0, ns.Read(new byte[1], 0, 1));
				return reply;
			}
		}

		public void Dispose()
		{
			if (program != null && !program.HasExited)
				program.Kill(true);
			// Kill(true) also ends any child processes of the stub.
			device.Kill(true);
			device.WaitForExit();
			Directory.Delete(Dir, true);
		}
	}

	public class MainClassTests
	{
		[Fact]
		public void UsageEndsWithoutOpeningThePort()
		{
			using (Bridge b = new Bridge())
			{
				b.Start("-?");
				string output = b.WaitForExit();
				Assert.Contains("usage: Tcp2Com.exe -c <com port or path>", output);
				Assert.DoesNotContain("Opening com port", output);
			}
		}

		[Fact]
		public void MissingPortEndsWithoutListening()
		{
			using (Bridge b = new Bridge())
			{
				b.Start("-c /nonexistent/tty");
				string output = b.WaitForExit();
				Assert.Contains("There was an error opening the specified com port /nonexistent/tty", output);
				Assert.DoesNotContain("Starting TCP Server", output);
			}
			using (Bridge b = new Bridge())
			{
				// The test expects -s0 to make opening the real stub tty fail.
				b.Start("-s0");
				string output = b.WaitForExit();
				Assert.Contains("There was an error opening the specified com port " + b.Tty, output);
				Assert.DoesNotContain("Starting TCP Server", output);
			}
		}

		[Fact]
		public void SerialSettingsFromArguments()
		{
			using (Bridge b = new Bridge())
			{
				b.Start("-b 9600 -d 7 -pe -s1");
				b.WaitFor("Tcp-Ls");
				Assert.Contains("9600 baud, parity Even, 7 data bit(s), One stop bit(s)", b.Output);
			}
			using (Bridge b = new Bridge())
			{
				b.Start("-b 9600 -utrx");
				// The test expects -utrx to give 38400 baud even though -b 9600 is also passed.
				b.WaitFor("38400 baud, parity None, 8 data bit(s), One stop bit(s)");
			}
		}

		[Fact]
		public void EachClientGetsTheDeviceReply()
		{
			using (Bridge b = new Bridge())
			{
				b.Start("");
				b.WaitFor("Tcp-Ls");
				Assert.Equal(new byte[] { 0x01, 0x02, 0xAB }, b.Send(new byte[] { 0x01, 0x02, 0xAB }));
				Assert.Equal(new byte[] { 0x55, 0x66, 0x77, 0x88 }, b.Send(new byte[] { 0x55, 0x66, 0x77, 0x88 }));
				b.WaitFor("Tcp-Tx\t55:66:77:88");
				Assert.Contains("Tcp-Rx\t01:02:AB", b.Output);

				// Both clients are open at once, and each must get back only its own two bytes.
				using (TcpClient one = new TcpClient("127.0.0.1", b.Port))
				using (TcpClient two = new TcpClient("127.0.0.1", b.Port))
				{
					one.ReceiveTimeout = two.ReceiveTimeout = 5000;
					one.GetStream().Write(new byte[] { 0x01, 0x02 });
					two.GetStream().Write(new byte[] { 0x03, 0x04 });
					byte[] replies = new byte[4];
					one.GetStream().ReadExactly(replies, 0, 2);
					two.GetStream().ReadExactly(replies, 2, 2);
					Assert.Equal(new byte[] { 0x01, 0x02, 0x03, 0x04 }, replies);
				}

				// A client that connects and closes without sending must be logged as closed.
				new TcpClient("127.0.0.1", b.Port).Close();
				b.WaitFor("Client closed the connection");
			}
		}

		[Fact]
		public void DeviceMessageIsLogged()
		{
			using (Bridge b = new Bridge())
			{
				b.Start("");
				b.WaitFor("Tcp-Ls");
				File.WriteAllBytes(b.Tty + ".in", new byte[] { 0x55, 0x66 });
				b.WaitFor("Rfx-Rx\t55:66");

				// 1100 bytes, all zero except the last 0x99, so the logged hex must end with
				// 00:99.
				byte[] longMessage = new byte[1100];
				longMessage[1099] = 0x99;
				File.WriteAllBytes(b.Tty + ".in", longMessage);
				b.WaitFor("00:99");
			}
		}

		[Fact]
		public void InitFileIsSentBeforeServing()
		{
			using (Bridge b = new Bridge())
			{
				// Both hex lines must be written to the device and echoed back before the TCP
				// server starts.
				File.WriteAllText(Path.Combine(b.Dir, "devinit.hex"), "01:02\n.\nAB:CD\n");
				b.Start("");
				string output = b.WaitFor("Starting TCP Server");
				Assert.Contains("Com-Tx\t01:02", output);
				Assert.Contains("Com-Rx\t01:02", output);
				Assert.Contains("Com-Tx\tAB:CD", output);
				Assert.Contains("Com-Rx\tAB:CD", output);
			}
			using (Bridge b = new Bridge())
			{
				b.Start("");
				b.WaitFor("No init file found");
			}
		}
	}
}
