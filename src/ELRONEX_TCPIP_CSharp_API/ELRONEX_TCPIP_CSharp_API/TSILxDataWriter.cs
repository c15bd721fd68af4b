/*
 * Sends raw UDP datagrams to an IP multicast group through one process-wide socket, and passes log
 * text to the native library. All state is static. open stores the group address, port and local
 * interface. join_multicast_group then creates the socket, binds it to that interface, adds group
 * membership and sets flgSOCKETok. send_byte_array transmits only while that flag is set, and
 * close releases the socket and clears the flag, so calls go open, then sends, then close. Success
 * returns 0 or a byte count, failure returns -1, and caught exceptions are printed to the console.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Text;

namespace ElvoVia
{
    public class TSILxDataWriter
    {
        /// <summary>
        /// Set only after a successful join and cleared by close. It decides whether open joins
        /// again and whether send_byte_array transmits.
        /// </summary>
        private static bool flgSOCKETok = false;
        private static int theLASTerror = 0;
        private static string theMCASTinterface = "DEFAULT";
        private static int theMCASTport = 6666;
        private static Socket theMCASTsocket;
        private static IPAddress theMCASTaddress;

        [DllImport("ELRONEX_TCPIP_API.dll")]
        private static extern int elronex_tcpip_log_it([MarshalAs(UnmanagedType.LPArray)] byte[] log_message);

        [DllImport("ELRONEX_TCPIP_API.dll")]
        private static extern int elronex_tcpip_log_error([MarshalAs(UnmanagedType.LPArray)] byte[] log_message);

        /// <summary>
        /// Appends a NUL before UTF-8 encoding so the native log functions get a terminated C
        /// string. For example, "ok" becomes the three bytes 'o', 'k', 0.
        /// </summary>
        public static byte[] StrToByteArray(string str)
        {
            System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
            return encoding.GetBytes(str + "\0");
        }

        public static int open(int _theSERVERport, string _lpSERVERaddr, string _lpINTERFACEaddr)
        {
            bool flgRV = true;
            int iRV = 0;

            // Parse runs first and outside any try, so a malformed address throws to the caller.
            // If a socket is already joined, the loop below is skipped and 0 is returned, but
            // these three values are still replaced, so later sends go to the new address and port
            // over the existing socket.
            theMCASTaddress = System.Net.IPAddress.Parse(_lpSERVERaddr);
            theMCASTport = _theSERVERport;
            theMCASTinterface = _lpINTERFACEaddr;

            while (!(flgSOCKETok))
            {
                iRV = join_multicast_group();
                if (iRV != 0)
                {
                    flgRV = false;
                    break;
                }
                break;
            }

            if (!flgRV)
                return -1;
            return 0;
        }

        private static int join_multicast_group()
        {
            IPAddress IFaddr;
            MulticastOption addOption;
            bool flgRV = true;
            try
            {
                theMCASTsocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                IPEndPoint theEndPoint;

                IFaddr = IPAddress.Parse(theMCASTinterface);
                // Port 0 lets the OS choose the local source port. The interface string must be a
                // literal IP address, so the initial "DEFAULT" fails to parse, is caught, and the
                // join returns -1.
                theEndPoint = new IPEndPoint(IFaddr, 0);
                theMCASTsocket.Bind(theEndPoint);
                addOption = new MulticastOption(theMCASTaddress, IFaddr);
                theMCASTsocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, addOption);
            }
            catch (Exception e)
            {
                Console.WriteLine("\n {0}", e);
                flgRV = false;
            }

            if (!flgRV)
                return -1;

            flgSOCKETok = true;
            return 0;
        }

        public static int send_byte_array(byte[] _lpBYTEarray, int _theARRAYsize)
        {
            IPEndPoint endPt;
            int iRV = -1;

            while (flgSOCKETok)
            {
                try
                {
                    endPt = new IPEndPoint(theMCASTaddress, theMCASTport);
                    // Sends the first _theARRAYsize bytes of the array. A size larger than the
                    // array makes SendTo throw inside the try, and the method returns -1.
                    theMCASTsocket.SendTo(_lpBYTEarray, _theARRAYsize, SocketFlags.None, endPt);
                    iRV = _theARRAYsize;
                }
                catch (Exception e)
                {
                    Console.WriteLine("\n {0}", e);
                    iRV = -1;
                }
                break;
            }
            return iRV;
        }

        public static void close()
        {
            if (flgSOCKETok)
            {
                theMCASTsocket.Close();
                flgSOCKETok = false;
            }
        }

        public static bool is_open()
        {
            return flgSOCKETok;
        }

        public static int get_last_error()
        {
            return theLASTerror;
        }

        public static int get_port()
        {
            return theMCASTport;
        }

        public static string get_address()
        {
            return theMCASTaddress.ToString();
        }

        public static string get_interface()
        {
            return theMCASTinterface;
        }

        public TSILxDataWriter()
        {
            // NOP
        }

        public void log_it(string _text)
        {
            byte[] lpMSG = TSILxDataWriter.StrToByteArray(_text);
            TSILxDataWriter.elronex_tcpip_log_it(lpMSG);
        }

        public void log_error(string _text)
        {
            byte[] lpMSG = TSILxDataWriter.StrToByteArray(_text);
            TSILxDataWriter.elronex_tcpip_log_error(lpMSG);
        }
    }
}
