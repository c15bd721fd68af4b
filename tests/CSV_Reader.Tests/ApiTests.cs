/*
 * Checks the two API classes on their own, without a CSV reader: the name server hands its tag
 * list to a TCP client, and the data writer puts a byte array on a multicast group. The third test
 * checks that calls made while closed, or an open on an unknown interface, return -1. Both classes
 * keep static state, so the shared collection keeps these tests from running alongside the reader
 * tests.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ElvoVia;
using Xunit;

[Collection ("ELRONEX")]
public class ApiTests
{
	[Fact]
	public void NameServerServesItsTagList ()
	{
		// A return of 0 means the call worked; the port is unique to this test.
		Assert.Equal (0, TSILxNameServer.open (41060));
		TSILxNameServer.set_interface_address ("127.0.0.1");
		TSILxNameServer.white_board_on ();
		TSILxNameServer.clear_long_tag_list ();
		TSILxNameServer.add_long_tag_name ("Pressure");
		TSILxNameServer.add_long_tag_name ("Level");
		Assert.Equal (2, TSILxNameServer.tag_list_length ());
		Assert.Equal (0, TSILxNameServer.start ());
		Assert.True (TSILxNameServer.is_running ());

		// Each tag name arrives followed by a newline. ReadToEnd only returns once the server ends
		// the connection.
		using (TcpClient client = new TcpClient ("127.0.0.1", 41060))
			Assert.Equal ("Pressure\nLevel\n", new StreamReader (client.GetStream ()).ReadToEnd ());

		TSILxNameServer.white_board_off ();
		new TSILxNameServer ().log_it ("name server log line");
		new TSILxNameServer ().log_error ("name server error line");
		Assert.Equal (0, TSILxNameServer.stop ());
		Assert.False (TSILxNameServer.is_running ());
		TSILxNameServer.close ();
		Assert.False (TSILxNameServer.is_open ());
	}

	[Fact]
	public void DataWriterMulticastsAByteArray ()
	{
		// The group is joined before the writer opens, so the packet cannot be sent before anyone
		// is listening.
		using (UdpClient group = CsvReaderTests.Join (41070))
		{
			byte[] packet = Encoding.ASCII.GetBytes ("1.5,20,300");
			IPEndPoint from = null;

			Assert.Equal (0, TSILxDataWriter.open (41070, "234.55.66.77", "127.0.0.1"));
			Assert.Equal (packet.Length, TSILxDataWriter.send_byte_array (packet, packet.Length));
			Assert.Equal (packet, group.Receive (ref from));

			new TSILxDataWriter ().log_it ("data writer log line");
			new TSILxDataWriter ().log_error ("data writer error line");
			TSILxDataWriter.close ();
			Assert.False (TSILxDataWriter.is_open ());
		}
	}

	[Fact]
	public void CallsBeforeOpenAndABadInterfaceFail ()
	{
		// The classes are closed first so that the calls below meet the closed state whatever an
		// earlier test left open.
		TSILxNameServer.close ();
		TSILxDataWriter.close ();
		Assert.Equal (-1, TSILxNameServer.clear_long_tag_list ());
		Assert.Equal (-1, TSILxNameServer.add_long_tag_name ("Pressure"));
		Assert.Equal (-1, TSILxNameServer.tag_list_length ());
		Assert.Equal (-1, TSILxNameServer.start ());
		Assert.Equal (-1, TSILxNameServer.stop ());

		// An interface name that is not an address makes open fail and leaves the writer closed.
		Assert.Equal (-1, TSILxDataWriter.open (41080, "234.55.66.77", "no-such-interface"));
		Assert.False (TSILxDataWriter.is_open ());
	}
}
