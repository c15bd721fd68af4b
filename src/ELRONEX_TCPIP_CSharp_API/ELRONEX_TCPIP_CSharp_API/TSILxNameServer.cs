/*
 * Drives a name server that runs inside the native ELRONEX_TCPIP_API library and keeps a small
 * amount of static state on the managed side. open calls the native open and records success in
 * flgSERVERopen. Until then, clear_long_tag_list, add_long_tag_name, tag_list_length, start and
 * stop return -1 without reaching native code, and the white-board toggles do nothing. is_open and
 * is_running ask the native library directly instead of reading the local flag, so they can
 * disagree with it. close resets the local state and always calls the native close.
 */
using System.Net.Sockets;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Text;

namespace ElvoVia
{
    public class TSILxNameServer
    {
        private static bool flgSERVERopen = false;
        private static bool flgSERVERok = false;
        private static bool flgUSEifaddr = false;
        private static int theLASTerror = 0;
        private static int theSERVERport = 0;
        private static string theSERVERifaddr = "DEFAULT";

        [DllImport("ELRONEX_TCPIP_API.dll")]
        private static extern int elronex_tcpip_name_server_open(int _theSERVERport);

        [DllImport("ELRONEX_TCPIP_API.dll")]
        private static extern int elronex_tcpip_name_server_close();

        [DllImport("ELRONEX_TCPIP_API.dll")]
        private static extern bool elronex_tcpip_name_server_is_open();

        [DllImport("ELRONEX_TCPIP_API.dll")]
        private static extern bool elronex_tcpip_name_server_is_running();

        [DllImport("ELRONEX_TCPIP_API.dll")]
        private static extern int elronex_tcpip_name_server_white_board_on();

        [DllImport("ELRONEX_TCPIP_API.dll")]
        private static extern int elronex_tcpip_name_server_white_board_off();

        [DllImport("ELRONEX_TCPIP_API.dll")]
        private static extern int elronex_tcpip_name_server_set_interface_address([MarshalAs(UnmanagedType.LPArray)] byte[] _lpIFaddr);

        [DllImport("ELRONEX_TCPIP_API.dll")]
        private static extern int elronex_tcpip_name_server_clear_long_tag_list();

        [DllImport("ELRONEX_TCPIP_API.dll")]
        private static extern int elronex_tcpip_name_server_add_long_tag_name([MarshalAs(UnmanagedType.LPArray)] byte[] _lpTAGname);

        [DllImport("ELRONEX_TCPIP_API.dll")]
        private static extern int elronex_tcpip_name_server_tag_list_length();

        [DllImport("ELRONEX_TCPIP_API.dll")]
        private static extern int elronex_tcpip_name_server_start();

        [DllImport("ELRONEX_TCPIP_API.dll")]
        private static extern int elronex_tcpip_name_server_stop();

        [DllImport("ELRONEX_TCPIP_API.dll")]
        private static extern int elronex_tcpip_log_it([MarshalAs(UnmanagedType.LPArray)] byte[] log_message);

        [DllImport("ELRONEX_TCPIP_API.dll")]
        private static extern int elronex_tcpip_log_error([MarshalAs(UnmanagedType.LPArray)] byte[] log_message);

        /// <summary>
        /// Returns UTF-8 bytes with a trailing NUL, the form given to every byte[] parameter of the
        /// imports here.
        /// </summary>
        public static byte[] StrToByteArray(string str)
        {
            System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
            return encoding.GetBytes(str + "\0");
        }

        public static int open(int _theSERVERport)
        {
            bool flgRV = true;
            int iRV = 0;
            // If the server is already open, the loop is skipped and 0 is returned without a
            // native call, so the port passed in is ignored. If the native open returns nonzero,
            // the flag stays false and a later call tries again.
            while (!flgSERVERopen)
            {
                theSERVERport = _theSERVERport;
                iRV = elronex_tcpip_name_server_open(theSERVERport);
                if (iRV != 0)
                {
                    flgRV = false;
                    break;
                }
                flgSERVERopen = true;
                break;
            }
            if (!flgRV)
                return -1;
            return 0;
        }

        /// <summary>
        /// Not gated on open. The address is stored and passed to native code whatever the server
        /// state, and the native return value is returned unchanged.
        /// </summary>
        public static int set_interface_address(string _lpINTERFACEaddr)
        {
            theSERVERifaddr = _lpINTERFACEaddr;
            flgUSEifaddr = true;
            byte[] lpMSG = TSILxNameServer.StrToByteArray(theSERVERifaddr);
            return elronex_tcpip_name_server_set_interface_address(lpMSG);
        }

        public static int close()
        {
            // Local state is reset before the native close, and the native call is made even if
            // open never succeeded. Its result becomes the return value.
            theSERVERifaddr = "DEFAULT";
            flgUSEifaddr = false;

            flgSERVERopen = false;
            flgSERVERok = false;
            theLASTerror = 0;
            return elronex_tcpip_name_server_close();
        }

        /// <summary>
        /// Does nothing when the server is not open, and the native return value is discarded.
        /// </summary>
        public static void white_board_on()
        {
            if (flgSERVERopen)
                elronex_tcpip_name_server_white_board_on();
        }

        public static void white_board_off()
        {
            if (flgSERVERopen)
                elronex_tcpip_name_server_white_board_off();
        }

        public static bool is_open()
        {
            return elronex_tcpip_name_server_is_open();
        }

        public static bool is_running()
        {
            return elronex_tcpip_name_server_is_running();
        }

        public static int clear_long_tag_list()
        {
            if (!flgSERVERopen)
                return -1;
            return elronex_tcpip_name_server_clear_long_tag_list();
        }

        public static int add_long_tag_name(string _lpTAGname)
        {
            if (!flgSERVERopen)
                return -1;
            // Runs once. The native add result is discarded, so a return of 0 only means the
            // server was open, not that the tag was added.
            while (true)
            {
                byte[] lpMSG = TSILxNameServer.StrToByteArray(_lpTAGname);
                elronex_tcpip_name_server_add_long_tag_name(lpMSG);
                break;
            }
            return 0;
        }

        public static int tag_list_length()
        {
            if (!flgSERVERopen)
                return -1;

            // Returns the count the native list reports. A -1 from the gate above means the server
            // is not open.
            return (elronex_tcpip_name_server_tag_list_length());
        }

        public static int start()
        {
            if (!flgSERVERopen)
                return -1;
            // The result comes straight from the native start. The only check made here is the
            // open gate.
            return elronex_tcpip_name_server_start();
        }

        public static int stop()
        {
            if (!flgSERVERopen)
                return -1;
            return elronex_tcpip_name_server_stop();
        }

        /// <summary>
        /// An instance method, though all state is static. The text becomes a NUL-terminated
        /// buffer, and the native log result is discarded.
        /// </summary>
        public void log_it(string _text)
        {
            byte[] lpMSG = TSILxNameServer.StrToByteArray(_text);
            TSILxNameServer.elronex_tcpip_log_it(lpMSG);
        }

        public void log_error(string _text)
        {
            byte[] lpMSG = TSILxNameServer.StrToByteArray(_text);
            TSILxNameServer.elronex_tcpip_log_error(lpMSG);
        }
    }
}
