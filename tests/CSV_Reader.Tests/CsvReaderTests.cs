/*
 * Runs CsvReader end to end. Each test writes a CSV file and an INI into a fresh temporary folder,
 * builds a reader that picks them up, then checks the captured console log, the name server's TCP
 * answer, the multicast packets, the window's controls, shutdown or the limit helpers. Each test
 * uses its own multicast port, and that port plus one for the name server.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ElvoVia;
using Xunit;

// CsvReader and the API classes keep static state: every test runs alone, with ports of its own
[Collection ("ELRONEX")]
public class CsvReaderTests : IDisposable
{
	const string IniName = "C:\\ELRONEX\\Default\\Services\\Config\\CSV_Reader.ini";
	/// <summary>
	/// ReceiveDataLine accepts only packets whose text is one of these lines.
	/// </summary>
	static readonly string[] DataLines = { "1.5,20,300", "2.5,21,301", "3.5,22,302" };

	/// <summary>
	/// Collects everything the code writes to the console, so tests can search it; the original
	/// writer is kept for Dispose.
	/// </summary>
	readonly StringWriter log = new StringWriter ();
	readonly TextWriter console = Console.Out;

	public CsvReaderTests ()
	{
		// The code reads its INI under a Windows name: under Mono, a file in the current folder
		Directory.SetCurrentDirectory (Directory.CreateDirectory (Path.Combine (Path.GetTempPath (), Path.GetRandomFileName ())).FullName);
		Console.SetOut (log);
	}

	public void Dispose ()
	{
		Console.SetOut (console);
	}

	// Three tags: one with a space, one exactly 8 characters long
	static CsvReader Start (int port, string settings = "", string dataLines = null)
	{
		File.WriteAllText ("data.csv", "Flow Rate, Pressure,Level\n" + (dataLines ?? string.Join ("\n", DataLines)) + "\n");
		// Keys come in mixed case and with uneven spacing around '='. The name server port is the
		// multicast port plus one, so Start (41000) sets tcpip_port to 41001. Extra settings are
		// appended at the end.
		File.WriteAllText (IniName, "# test settings\nData_Source = " + Path.GetFullPath ("data.csv")
			+ "\nMULTICAST_PORT = " + port + "\nInterface_Address= 127.0.0.1\ntcpip_port =" + (port + 1)
			+ "\nTCPIP_HOST = 127.0.0.1\nmulticast_period = 50\nline_delay = 100\n" + settings);
		return new CsvReader ();
	}

	public static UdpClient Join (int port)
	{
		UdpClient group = new UdpClient (port);
		group.JoinMulticastGroup (IPAddress.Parse ("234.55.66.77"), IPAddress.Loopback);
		// With this timeout, Receive throws instead of blocking a test forever.
		group.Client.ReceiveTimeout = 5000;
		return group;
	}

	static string ReceiveDataLine (UdpClient group)
	{
		IPEndPoint from = null;
		// Packets whose text is not a data line are skipped, up to 200 of them.
		for (int packets = 0; packets < 200; packets++)
		{
			string packet = Encoding.ASCII.GetString (group.Receive (ref from));
			if (DataLines.Contains (packet))
				return packet;
		}
		throw new TimeoutException ("no packet held a data line");
	}

	void WaitForLog (string text, int times)
	{
		// Polls every 100 ms, for about ten seconds at most.
		for (int waits = 0; waits < 100 && CountInLog (text) < times; waits++)
			Thread.Sleep (100);
		Assert.True (CountInLog (text) >= times, "log lacks " + text + ":\n" + log);
	}

	int CountInLog (string text)
	{
		// Splitting on the text gives one more piece than there are matches: "a X b X" gives three
		// pieces, so the count is two.
		return log.ToString ().Split (new[] { text }, StringSplitOptions.None).Length - 1;
	}

	[Fact]
	public void StartReadsTheIniSettings ()
	{
		using (CsvReader reader = Start (41000, "Minimize = YES\nDeep_Debug = on\n"))
		{
			// MULTICAST_PORT and Interface_Address from the INI reach the data writer.
			Assert.Equal (41000, TSILxDataWriter.get_port ());
			Assert.Equal ("127.0.0.1", TSILxDataWriter.get_interface ());
			Assert.Equal (FormWindowState.Minimized, reader.WindowState);
			Assert.Contains ("TCPIP Server Port = 41001", log.ToString ());
			// Deep_Debug turns on the DEBUG lines. The header's "Flow Rate" is added as FlowRate,
			// with its space removed.
			Assert.Contains ("DEBUG - Tag List Length = 3", log.ToString ());
			Assert.Contains ("DEBUG - Adding Tag = FlowRate", log.ToString ());
		}
	}

	[Fact]
	public void NameServerAnswersWithTheCsvTagNames ()
	{
		// 41011 is the name server port, the multicast port plus one.
		using (Start (41010))
		using (TcpClient client = new TcpClient ("127.0.0.1", 41011))
			Assert.Equal ("FlowRate\nPressure\nLevel\n", new StreamReader (client.GetStream ()).ReadToEnd ());
	}

	[Fact]
	public void PlaybackMulticastsTheDataLinesInTurn ()
	{
		using (UdpClient group = Join (41020))
		using (Start (41020))
		{
			string first = ReceiveDataLine (group);
			string next = first;
			// A later packet with a different line shows that playback moves on from the first
			// line.
			for (int packets = 0; packets < 200 && next == first; packets++)
				next = ReceiveDataLine (group);
			Assert.NotEqual (first, next);
		}
	}

	[Fact]
	public void TheWindowShowsTheConfigurationThePacketCountAndTheValues ()
	{
		// A control touched from a thread other than the window's now throws
		Control.CheckForIllegalCrossThreadCalls = true;
		using (CsvReader reader = Start (41090))
		{
			reader.Show ();
			Control status = reader.Controls.Find ("tbxSTATUSarea", true)[0];
			ListView list = (ListView) reader.Controls.Find ("lvREFRESHlist", true)[0];
			// DoEvents lets the form handle pending messages while the test waits, up to 500
			// rounds of 10 ms, for status text and a first row with three columns.
			for (int waits = 0; waits < 500 && (status.Text == "" || list.Items[0].SubItems.Count < 3); waits++)
			{
				Application.DoEvents ();
				Thread.Sleep (10);
			}
			Assert.Contains ("Multicast Period = 50", reader.Controls.Find ("tbxCONFIGarea", true)[0].Text);
			Assert.StartsWith ("Data Packets", status.Text);
			Assert.Contains (list.Items[0].SubItems[1].Text, new[] { "1.5", "2.5", "3.5" });
			Assert.Equal ("ok", list.Items[0].SubItems[2].Text);
		}
	}

	[Fact]
	public void ShutdownStopsTheNameServerAndClosesTheWriter ()
	{
		CsvReader reader = Start (41030);
		Assert.True (TSILxNameServer.is_running ());
		Assert.True (TSILxDataWriter.is_open ());

		// Disposing the form stops and closes the name server and closes the data writer.
		reader.Dispose ();
		Assert.False (TSILxNameServer.is_running ());
		Assert.False (TSILxNameServer.is_open ());
		Assert.False (TSILxDataWriter.is_open ());
	}

	[Fact]
	public async Task WithoutIniTheProgramStartsOnTheDefaults ()
	{
		// The temporary folder holds no INI, so the program must fall back on its defaults.
		ProcessStartInfo info = new ProcessStartInfo ("mono", "\"" + Path.Combine (AppDomain.CurrentDomain.BaseDirectory, "CSV_Reader.exe") + "\"");
		info.UseShellExecute = false;
		info.RedirectStandardOutput = true;
		info.WorkingDirectory = Directory.GetCurrentDirectory ();

		using (Process program = Process.Start (info))
		{
			string output = "";
			try
			{
				while (!output.Contains ("The Name Server is Accepting Client Requests"))
				{
					Task<string> line = program.StandardOutput.ReadLineAsync ();
					// Each line gets 30 seconds; a timeout or the end of output gives null and
					// ends the loop.
					string text = await Task.WhenAny (line, Task.Delay (30000)) == line ? await line : null;
					if (text == null)
						break;
					output += text + "\n";
				}
			}
			finally
			{
				// The program keeps running until killed, so it is killed in finally even when
				// reading fails.
				program.Kill ();
			}
			Assert.Contains ("WARNING: ERROR -- Unable to Parse Startup", output);
			Assert.Contains ("Multicast Server Port = 13130", output);
			Assert.Contains ("The Name Server is Accepting Client Requests", output);
		}
	}

	[Fact]
	public void ADataLineThatIsNotANumberIsLoggedAndPlaybackGoesOn ()
	{
		using (UdpClient group = Join (41040))
		using (Start (41040, "", "1.5,20,300\nnot-a-number,21,301"))
		{
			// The error ends one pass; the next pass plays the file from its first data line again
			WaitForLog ("Unable To Parse Data File", 2);
			Assert.Equal ("1.5,20,300", ReceiveDataLine (group));
		}
	}

	[Fact]
	public void DisplayAndDelayLimitsFollowTheirRanges ()
	{
		int[] periods = { 99, 100, 200, 300, 400, 500, 600, 800, 900 };

		using (CsvReader reader = Start (41050))
		{
			// A period of 99 gives 30 for both display limits. From 100 up, the limits fall as the
			// period grows, down to 1 and 3 at 800 and 900.
			Assert.Equal (new[] { 30, 10, 5, 3, 3, 2, 2, 1, 1 }, periods.Select (reader.OnRefreshDisplayLimit));
			Assert.Equal (new[] { 30, 28, 15, 10, 7, 6, 5, 4, 3 }, periods.Select (reader.OnStatusDisplayLimit));
			// Delays 0 and 100 both give 1 and 101 gives 2. 100000 gives 1000, but 100001 drops to
			// 15.
			Assert.Equal (new[] { 1, 1, 2, 6, 1000, 15 }, new[] { 0, 100, 101, 600, 100000, 100001 }.Select (reader.OnComputeDelayLimit));
		}
	}
}
