/*
 * Replays a CSV file as live tag values and multicasts them, showing the values in a Windows form.
 * The constructor reads key=value startup settings, takes tag names from the CSV's first data
 * line, fills the tag table and list view, then opens a multicast writer and a TCP name server and
 * registers the tags with it. Two background threads share static state: the update thread steps
 * through the CSV line by line into theVALUEStable, and the refresh thread copies that table into
 * theTAGtable and the native buffer, sends the buffer every multicast period and posts display
 * updates. Dispose stops both threads by creating the stop events they poll, then closes the
 * servers.
 */
using System;
using System.Drawing;
using System.Threading;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using System.Runtime.InteropServices;

namespace ElvoVia
{
	/// <summary>
	/// Summary description for CsvReader.
	/// </summary>
	public class CsvReader : System.Windows.Forms.Form
	{
		/// <summary>
		/// Created only in Dispose; a non-null event is the stop signal each thread polls, and the
		/// thread Sets it so Dispose's two-second wait can return early.
		/// </summary>
		static ManualResetEvent lpSTOPupdate = null;
		static ManualResetEvent lpSTOPrefresh = null;

		/// <summary>
		/// Started at the end of the constructor and stopped only through the events above; both
		/// get the same thread name.
		/// </summary>
		static Thread lpUPDATEthread = null;
		static Thread lpREFRESHthread = null;

		// Following Lines Required For .Net ELRONEX-x Interface Usage
		// ---------------------------------------------------------------------
		[ DllImport("ELRONEX_TCPIP_API.dll", EntryPoint="elronex_tcpip_data_set_size" ) ]
			private static extern void elronex_tcpip_data_set_size (int _dataITEMScntr);

		/// <summary>
		/// Stores one tag's value, as the bytes of its text form, at a buffer index equal to the
		/// tag's position in the tag list.
		/// </summary>
		[ DllImport("ELRONEX_TCPIP_API.dll", EntryPoint="elronex_tcpip_data_set_value" ) ]
		private static extern int elronex_tcpip_data_set_value
			(
			int _theBUFFERindex,
			[MarshalAs( UnmanagedType.LPArray )] byte[] _lpDATAvalue
			);

		/// <summary>
		/// Fills the caller's array with the packed data set and returns its length in bytes; the
		/// refresh thread passes a 16000-byte array.
		/// </summary>
		[ DllImport("ELRONEX_TCPIP_API.dll", EntryPoint="elronex_tcpip_data_get_buffer" ) ]
		private static extern int elronex_tcpip_data_get_buffer
			(
			[MarshalAs( UnmanagedType.LPArray )] byte[] _lpDATAbuffer
			);

		//-----------------------------------------------------------------------

		[STAThread]
		static void Main() 
		{
			// The constructor does all startup, including starting both worker threads, before Run
			// shows the form.
			Application.Run(new CsvReader());
		}

		// Default Startup Parameters -- Overloads CVT Ini File
		// --------------------------------------------------------------------
		private string  lpDATAsource = "C:\\ELRONEX\\Default\\Data\\Simulated_Data.csv";
		/// <summary>
		/// Startup settings file: lines of key=value, lines starting with '#' skipped; any key it
		/// sets replaces the default assigned here or in the static fields.
		/// </summary>
		private string  lpSTARTUPurl = "C:\\ELRONEX\\Default\\Services\\Config\\CSV_Reader.ini";

		private bool    run_flag              = true;
		/// <summary>
		/// Set only in Dispose; OnParseDataSource checks it before each CSV line and between 99 ms
		/// sleep slices.
		/// </summary>
		private bool    flgSHUTDOWNapp        = false;
		private bool    flgLOGdebug           = false;
		private bool    flgDEEPdebug          = false;
		private bool    flgMINIMIZEapp        = false;
		private bool    flgSERVERSok          = false;
		private bool    flgSERVERSrunning     = false;
		private bool    useTCPIPifaddr        = false;

		/// <summary>
		/// Line delay in milliseconds, turned into a count of 99 ms sleeps; 600 gives a count of 6.
		/// </summary>
		private static  int     theDELAYmsecs     = 600;
		private static int      theDELAYlimit     = 10;

		/// <summary>
		/// Both limits are replaced at refresh-thread start by values derived from theMCASTperiod.
		/// </summary>
		private static int      theSTATUSlimit    = 12;
		private static int      theSTATUScntr     = 0;

		private static int      theUPDATElimit    = 4;
		private static int      theUPDATEcntr     = 0;

		/// <summary>
		/// Physical line number where data begins; comment lines count toward it, so with 2 the
		/// tag-name header has to be the file's first line.
		/// </summary>
		private static int      firstDATAline     = 2;
		private static int      dataPACKETcntr    = 0;

		/// <summary>
		/// Milliseconds the refresh thread sleeps after each send; also picks the display refresh
		/// and status rates.
		/// </summary>
		private static  int     theMCASTperiod    = 250;

		private static  int     tcpipSERVERport   = 50555;
		private static  int     mcastSERVERport   = 13130;

		private static  string  tcpipSERVERhost   = "any";
		/// <summary>
		/// No startup key changes this address; only the port and interface come from the ini file.
		/// </summary>
		private static  string  mcastSERVERaddr   = "234.55.66.77";
		private static  string  mcastIFaddr       = "127.0.0.1";

		/// <summary>
		/// Tag names split from the CSV header; index n names column n of each data line.
		/// </summary>
		private static string[] lpNAMESarray      = null;
		/// <summary>
		/// Written by the update thread, one slot per CSV column, and read by the refresh thread at
		/// the same index.
		/// </summary>
		private static float[]  theVALUEStable    = new float[8192];
		private static  int     theTAGcntr        = 0;
		/// <summary>
		/// Filled by OnInitializeRefreshList for indexes below theTAGcntr only.
		/// </summary>
		private static ITEM_DEF[] theTAGtable     = null;

		private System.Windows.Forms.Label lblSTATUSarea;
		private System.Windows.Forms.Label lblCONFIGarea;
		private System.Windows.Forms.TextBox tbxCONFIGarea;
		private System.Windows.Forms.TextBox tbxSTATUSarea;
		private System.Windows.Forms.Label lblREFRESHarea;
		private System.Windows.Forms.ColumnHeader colHEADERitem;
		private System.Windows.Forms.ColumnHeader colHEADERvalue;
		private System.Windows.Forms.ColumnHeader colHEADERquality;
		private System.Windows.Forms.ListView lvREFRESHlist;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		// ------------------------------- BEGIN ------------------------------
		public CsvReader()
		{
			// Configure For CVT Interface
			// ----------------------------------------------------------------
			string ls = "Message From CSV-Reader";
			string subsysID = "CSV Reader-MCAST";

		    CMOEtools.DefineEventTag (subsysID);
			CMOEtools.LogIt (ls);
			CMOEtools.sleep (0);

			// Holds up to 16001 entries; only the first theTAGcntr are created.
			theTAGtable = new ITEM_DEF[16001];

			// Configure For CSV Client
			// ----------------------------------------------------------------
			while ( run_flag )
			{
				// Get Startup Parameters From Ini File
				CMOEtools.sleep (0);

				// If the ini file is missing or unreadable, the failure is logged as a warning and
				// every default stays in effect.
				try
				{
					ls = "Reading Startup <ini> File; " + lpSTARTUPurl;
					CMOEtools.LogIt (ls);

					using (StreamReader sr = new StreamReader (lpSTARTUPurl))
					{
						string kc = " ";
						string vs = " ";

						// Parse Another Line Of The iCSV-Reader Startup INI File
						while( sr.Peek () != -1 )
						{
							string tempString = sr.ReadLine();

							// Only lines whose very first character is '#' are comments here;
							// leading spaces make the line a setting candidate.
							if ( tempString.StartsWith ("#") )
								continue;

							kc = CMOEtools.split_name  (tempString, '=');
							vs = CMOEtools.split_value (tempString, '=');
							// Runs at most once: a setting is applied only when both the key and
							// the value split out non-null.
							while ( kc != null )
							{
								if ( vs == null ) break;

								OnAssignStartupValues (kc, vs);
								break;
							}
						}
					}
				}

				catch (Exception e)
				{
					ls = e.ToString();
					ls = "ERROR -- Unable to Parse Startup; " + lpSTARTUPurl;
					CMOEtools.LogWarning (ls);
				}

				// Report Runtime Startup Values
				// -------------------------------------------------------------
				OnReportCommParameters();
				// The enclosing loop is a single pass; this break ends it after the parameters are
				// logged.
				break;
			}


			// Configure GUI Display
			// ----------------------------------------------------------------
			InitializeComponent();

			ShowInTaskbar = true;

			// Reads the minimize setting, so the ini file has to be parsed before this point.
			if (flgMINIMIZEapp) 
				WindowState = FormWindowState.Minimized;
			else
				WindowState = FormWindowState.Normal;

			// Configure Multicast List For Data Distribution
			// ----------------------------------------------------------------
			OnParseTagNames();
			// Sets lpNAMESarray and theTAGcntr, which the refresh list and the refresh thread both
			// depend on.
			CMOEtools.sleep (99);

			// Must run before OnInitializeDataServers, which registers tag names by reading the
			// list view rows built here.
			OnInitializeRefreshList();
			CMOEtools.sleep (199);

			// Configure Server For Multicast Data Distribution
			// ----------------------------------------------------------------
			OnInitializeDataServers();
			CMOEtools.sleep (199);

			// Start  Threads (The Refresh Thread Posts Display Updates To This Window)
			// ----------------------------------------------------------------
			CreateHandle();

			// The handle created just above makes IsHandleCreated true, so the refresh thread's
			// BeginInvoke calls reach the window even before Run shows it.
			lpUPDATEthread = new Thread (new ThreadStart (UPDATE_Thread));
			lpUPDATEthread.Name = "Itemx Simulation";
			lpUPDATEthread.Priority = ThreadPriority.AboveNormal;
			lpUPDATEthread.Start();

			lpREFRESHthread = new Thread (new ThreadStart (REFRESH_Thread));
			lpREFRESHthread.Name = "Itemx Simulation";
			lpREFRESHthread.Priority = ThreadPriority.AboveNormal;
			lpREFRESHthread.Start();
		}

		// --------------------------------------------------------------------------
		private void InitializeComponent()
		{
			this.lblSTATUSarea = new System.Windows.Forms.Label();
			this.tbxSTATUSarea = new System.Windows.Forms.TextBox();
			this.lvREFRESHlist = new System.Windows.Forms.ListView();
			this.colHEADERitem = new System.Windows.Forms.ColumnHeader();
			this.colHEADERvalue = new System.Windows.Forms.ColumnHeader();
			this.colHEADERquality = new System.Windows.Forms.ColumnHeader();
			this.lblREFRESHarea = new System.Windows.Forms.Label();
			this.lblCONFIGarea = new System.Windows.Forms.Label();
			this.tbxCONFIGarea = new System.Windows.Forms.TextBox();
			this.SuspendLayout();
			// 
			// lblCONFIGarea
			// 
			this.lblCONFIGarea.Font = new System.Drawing.Font("Microsoft Sans Serif", 7F, System.Drawing.FontStyle.Italic, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.lblCONFIGarea.Location = new System.Drawing.Point(40, 16);
			this.lblCONFIGarea.Name = "lblCONFIGarea";
			this.lblCONFIGarea.Size = new System.Drawing.Size(204, 16);
			this.lblCONFIGarea.TabIndex = 3;
			this.lblCONFIGarea.Text = "Communications Configuration";
			// 
			// tbxCONFIGarea
			// 
			this.tbxCONFIGarea.Font = new System.Drawing.Font("Microsoft Sans Serif", 7F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.tbxCONFIGarea.Location = new System.Drawing.Point(40, 32);
			this.tbxCONFIGarea.Multiline = true;
			this.tbxCONFIGarea.Name = "tbxCONFIGarea";
			this.tbxCONFIGarea.ReadOnly = true;
			this.tbxCONFIGarea.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.tbxCONFIGarea.Size = new System.Drawing.Size(328, 150);
			this.tbxCONFIGarea.TabIndex = 4;
			this.tbxCONFIGarea.Text = "";
			// 
			// lblSTATUSarea
			// 
			this.lblSTATUSarea.Font = new System.Drawing.Font("Microsoft Sans Serif", 7F, System.Drawing.FontStyle.Italic, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.lblSTATUSarea.Location = new System.Drawing.Point(40, 200);
			this.lblSTATUSarea.Name = "lblSTATUSarea";
			this.lblSTATUSarea.Size = new System.Drawing.Size(104, 16);
			this.lblSTATUSarea.TabIndex = 3;
			this.lblSTATUSarea.Text = "Data Broadcast Status";
			// 
			// tbxSTATUSarea
			// 
			this.tbxSTATUSarea.Font = new System.Drawing.Font("Microsoft Sans Serif", 7F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.tbxSTATUSarea.Location = new System.Drawing.Point(40, 215);
			this.tbxSTATUSarea.Multiline = true;
			this.tbxSTATUSarea.Name = "tbxSTATUSarea";
			this.tbxSTATUSarea.ReadOnly = true;
			this.tbxSTATUSarea.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.tbxSTATUSarea.Size = new System.Drawing.Size(328, 48);
			this.tbxSTATUSarea.TabIndex = 4;
			this.tbxSTATUSarea.Text = "";
			// 
			// lvREFRESHlist
			// 
			this.lvREFRESHlist.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																							 this.colHEADERitem,
																							 this.colHEADERvalue,
																							 this.colHEADERquality});
			this.lvREFRESHlist.Font = new System.Drawing.Font("Microsoft Sans Serif", 7F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.lvREFRESHlist.FullRowSelect = true;
			this.lvREFRESHlist.GridLines = true;
			this.lvREFRESHlist.Location = new System.Drawing.Point(40, 292);
			this.lvREFRESHlist.Name = "lvREFRESHlist";
			this.lvREFRESHlist.Size = new System.Drawing.Size(335, 232);
			this.lvREFRESHlist.TabIndex = 9;
			this.lvREFRESHlist.View = System.Windows.Forms.View.Details;
			// 
			// colHEADERitem
			// 
			this.colHEADERitem.Text = "ItemId";
			this.colHEADERitem.Width = 150;
			// 
			// colHEADERvalue
			// 
			this.colHEADERvalue.Text = "Value";
			this.colHEADERvalue.Width = 100;
			// 
			// colHEADERquality
			// 
			this.colHEADERquality.Text = "Quality";
			this.colHEADERquality.Width = 64;
			// 
			// lblREFRESHarea
			// 
			this.lblREFRESHarea.Font = new System.Drawing.Font("Microsoft Sans Serif", 7F, System.Drawing.FontStyle.Italic, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.lblREFRESHarea.Location = new System.Drawing.Point(40, 276);
			this.lblREFRESHarea.Name = "lblREFRESHarea";
			this.lblREFRESHarea.Size = new System.Drawing.Size(256, 16);
			this.lblREFRESHarea.TabIndex = 11;
			this.lblREFRESHarea.Text = "Real-Time Multicast Data Packet Values";
			// 
			// CsvReader
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(412, 538);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.lblREFRESHarea,
																		  this.lvREFRESHlist,
																		  this.lblCONFIGarea,
																		  this.tbxCONFIGarea,
																		  this.tbxSTATUSarea,
																		  this.lblSTATUSarea});
			this.Name = "SampleClient";
			this.Text = "TSILx .Net CVT-Multicast Monitor";
			this.Text = "TSILx .Net CSV-Reader";
			this.ResumeLayout(false);
		}

		/// <summary>
		/// Shutdown order: raise the flag, let each thread see its event and exit, then stop the
		/// name server and close the writer, then dispose components.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			string s = "DISPOSE -- Clean Up Resources";

			CMOEtools.LogIt (s);

			while (true)
			{
				// Shutdown Threads
				// ----------------------------------------------------------------
				flgSHUTDOWNapp = true;
				// Gives OnParseDataSource time to notice the flag and leave its read or sleep
				// loop.
				CMOEtools.sleep (150);

				// Making the event non-null tells UPDATE_Thread to stop after its current pass;
				// WaitOne returns when the thread Sets it or after 2000 ms.
				lpSTOPupdate = new ManualResetEvent (false);
				lpSTOPupdate.WaitOne (2000, true);
				lpSTOPupdate.Close();

				lpSTOPupdate = null;

				// The refresh thread checks this only after a full cycle including its period
				// sleep, so the wait covers about one multicast period.
				lpSTOPrefresh = new ManualResetEvent (false);
				lpSTOPrefresh.WaitOne (2000, true);
				lpSTOPrefresh.Close();

				lpSTOPrefresh = null;

				// Shutdown Servers
				// ----------------------------------------------------------------
				if ( flgSERVERSrunning )
				{
					// Stopped only when OnInitializeDataServers reached the name server start.
					TSILxNameServer.stop();
					TSILxNameServer.close();
				}

				if ( flgSERVERSok )
				{
					TSILxDataWriter.close();
				}

					// Wait Until Threads Shutdown
					CMOEtools.sleep (50);

					// The surrounding loop is a single pass; this break always ends it.
					break;
			}

			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		// ------------------------------------------------------------------------
		public string OnRemoveWhiteSpaces (string _lpSOURCEstring)
		{
			// Drops only space characters, so tabs survive: "A, B ,C" becomes "A,B,C". A null
			// argument throws when Length is read.
			string ls = "";

			for (int sn=0; sn<_lpSOURCEstring.Length; sn++)
			{
				if ( _lpSOURCEstring[sn] == ' ' ) continue;

				ls = ls + _lpSOURCEstring[sn];
			}

			return ls;
		}

		// ------------------------------------------------------------------------
		public int OnComputeDelayLimit (int _theMILLIsecs)
		{
			// Counts 100 ms steps until the time is used up: 600 gives 6, 250 gives 3 (150, 50,
			// -50), zero or negative gives 1; anything above 100000 never reaches zero within 1000
			// steps and returns 15.
			int den = 0;

			int delayLIMIT = 15;
			int denLimit = 0;

			int theRemainingTime = _theMILLIsecs;

			den = 0;

			for (den=0; den<1000; den++)
			{
				denLimit++;

				theRemainingTime -= 100;
				if ( theRemainingTime <= 0 )
				{
					delayLIMIT = denLimit;
					break;
				}
			}

			return delayLIMIT;
		}

		// ------------------------------------------------------------------------
		public int OnRefreshDisplayLimit (int _theMCASTperiod)
		{
			// Picks how many send cycles pass between list view refreshes; the refresh thread
			// redraws once its counter exceeds this, so 250 ms gives 5 and a redraw every 6
			// cycles, about 1.5 s. Periods up to 99 give 30.
			int limit = 30;

			if ( _theMCASTperiod > 899 )
				limit =  1;

			else if ( _theMCASTperiod > 799 )
				limit =  1;
			
			else if ( _theMCASTperiod > 599 )
				limit =  2;

			else if ( _theMCASTperiod > 499 )
				limit =  2;
			
			else if ( _theMCASTperiod > 399 )
				limit =  3;

			else if ( _theMCASTperiod > 299 )
				limit =  3;
			
			else if ( _theMCASTperiod > 199 )
				limit =  5;

			else if ( _theMCASTperiod > 99 )
				limit = 10;

			return limit;
		}

		// ------------------------------------------------------------------------
		public int OnStatusDisplayLimit (int _theMCASTperiod)
		{
			// Picks the cycles between status box updates the same way: 250 ms gives 15, an update
			// every 16 cycles, about 4 s; periods up to 99 give 30.
			int limit = 30;

            if ( _theMCASTperiod > 899 )
				limit =  3;

			else if ( _theMCASTperiod > 799 )
				limit =  4;
			
			else if ( _theMCASTperiod > 599 )
				limit =  5;

			else if ( _theMCASTperiod > 499 )
				limit =  6;
			
			else if ( _theMCASTperiod > 399 )
				limit =  7;

			else if ( _theMCASTperiod > 299 )
				limit = 10;

			else if ( _theMCASTperiod > 199 )
				limit = 15;

			else if ( _theMCASTperiod > 99 )
				limit = 28;

			return limit;
		}

		// ------------------------------------------------------------------------
		public int OnParseTagNames ()
		{
			// Open and Parse Data Listing File
			// ----------------------------------------------------------------
			bool present = true;
			// Set false on the first non-empty, non-comment line so only that line is taken as the
			// header.
			bool found = true;
			string ms = "null";

			while ( present )
			{
				string mst = "null";

				// Reset before reading so a file that can't be opened leaves zero tags and an
				// empty list view.
				theTAGcntr = 0;
				found = true;

				// Get Scalar Value
				// ------------------------------------------------------------
				try
				{
					using (StreamReader sr = new StreamReader (lpDATAsource))
					{
						string mt = " ";

						// Look At Every Line In The Data File
						// ------------------------------------------------------
						while( sr.Peek () != -1 )
						{
							string li = sr.ReadLine();

							string lis  = OnRemoveWhiteSpaces (li);
							int stringLENGTH = lis.Length;

							// All spaces were removed first, so a comment marker counts even after
							// leading spaces here.
							if ( lis.StartsWith ("#") ) continue;

							if ( stringLENGTH > 0 )
							{
								found = false;

								// Temporarily Clip Any Trailing Spaces
								while ( lis.EndsWith (" ") )
									lis = lis.Substring(0, lis.Length-1);

								// Add Line To List
								if ( lis.EndsWith (",") )
									mt = mt + lis;
								else
									mt = mt + lis + ",";

								// Only The First Data Line Holds The Tag Names
								if ( !found ) break;
							}
						}

						// Example: header "Time, Temp ,Press," becomes "Time,Temp,Press," after
						// space removal, then " Time,Temp,Press" once trailing commas are cut, and
						// three names after the final space removal and split.
						while ( mt.EndsWith (",") )
							mt = mt.Substring(0, mt.Length-1);

						mst = OnRemoveWhiteSpaces (mt);
						lpNAMESarray = mst.Split (',');
						theTAGcntr = lpNAMESarray.Length;

						if (flgLOGdebug)
						{
							ms = "  DEBUG - Tag List Length = " + theTAGcntr;
							CMOEtools.LogIt (ms);
						}
					}
				}

				catch (Exception e)
				{
					// Failure is only logged; the method still returns 0 with theTAGcntr left at
					// 0.
					ms = "Unable To Parse Data File; " + e.ToString();
					CMOEtools.LogError (ms);

					break;
				}

				break;
			}

			// Successful (No flgSHUTDOWNapp)
			if ( !present )
				return -1;

			return 0;
		}

		// ------------------------------------------------------------------------
		public int OnParseDataSource ()
		{
			// Open and Parse Data Listing File
			// ----------------------------------------------------------------
			bool present = true;
			// Counts every line read, comments included, and is compared against firstDATAline.
			int  curLine = 0;
			string ms = "null";
			string msg = "null";

			while ( present )
			{
				CMOEtools.sleep (0);
				// Each pass starts from zeros, so the refresh thread can send zeros until the
				// first data line of the new pass is parsed.
				for (int vx=0; vx<theTAGcntr; vx++)
					theVALUEStable[vx] = 0.0F;

				// Recomputed each pass, but theDELAYmsecs only changes at startup, so it stays
				// fixed.
				theDELAYlimit = OnComputeDelayLimit (theDELAYmsecs);
				break;
			}

			while ( present )
			{
				int vi = 0;
				CMOEtools.sleep (0);

				try
				{
					using (StreamReader sr = new StreamReader (lpDATAsource))
					{
						// Look At Every Line In The Data File
						// ------------------------------------------------------
						while( sr.Peek () != -1 )
						{
							string li = sr.ReadLine();

							string lis  = OnRemoveWhiteSpaces (li);
							int stringLENGTH = lis.Length;
							int theVALUEScount = 0;

							// Please Leave
							// ---------------------
							if ( flgSHUTDOWNapp ) break;

							// Incremented before the comment check, which is why comment lines
							// shift where data begins.
							curLine++;

							if ( lis.StartsWith ("#") )
								continue;

							// Continue Until We Reach First Line Of Data
							if ( curLine < firstDATAline )
								continue;

							// An empty line at or after firstDATAline parses nothing but still
							// gets the full line delay below.
							if ( stringLENGTH > 0 )
							{
								// Temporarily Clip Any Trailing Spaces
								while ( lis.EndsWith (" ") )
									lis = lis.Substring(0, lis.Length-1);

								// Strip Trailing Commas
								while ( lis.EndsWith (",") )
									lis = lis.Substring(0, lis.Length-1);

								// Parse Line Into Table Of Values
								ms = OnRemoveWhiteSpaces (lis);
								// Field n goes into slot n regardless of theTAGcntr; extra fields
								// land in slots no tag reads.
								String[] temp = ms.Split (',');
								theVALUEScount = temp.Length;

								for (vi=0; vi<theVALUEScount; vi++)
									theVALUEStable[vi] = float.Parse (temp[vi]);

								if (flgDEEPdebug)
								{
									msg = "  DEBUG - Parsing Data Line";
									CMOEtools.LogIt (msg);
								}
							}

							// Compute Update Delay
							// ----------------------------------------------
							for (vi=0; vi<theDELAYlimit; vi++)
							{
								// Checked between 99 ms slices so shutdown waits at most one slice
								// rather than the whole line delay.
								if ( flgSHUTDOWNapp ) break;
								System.Threading.Thread.Sleep (99);
							}
						}
					}
				}

				catch (Exception e)
				{
					msg = "Unable To Parse Data File; " + e.ToString();
					CMOEtools.LogError (msg);
					msg = "Data File - " + lpDATAsource;
					CMOEtools.LogError (msg);

					// The update thread simply starts a new pass after 100 ms, so a bad line makes
					// the file restart rather than stopping the replay.
					present = false;
				}

				break;
			}

			while ( present)
			{
				CMOEtools.sleep (0);
				break;
			}

			// Successful (No flgSHUTDOWNapp)
			if ( !present )
				return -1;

			return 0;
		}

		// ------------------------------------------------------------------------
		public int OnInitializeRefreshList ()
		{
			// Zero Item Counters
			// ----------------------------------------------------------------
			int den;
			// Rebuilds the tag table and list view from lpNAMESarray, one row per tag, in header
			// order.
			int theITEMScount = -1;

			// User Interface Variables
			float defaultVALUE = 8.00F;
			string theITEMname  = "Default";
			string theTAGname   = "Default";

			string[] tagFORMATarray = new string[4];

			// Load Item List
			// ----------------------------------------------------------------
			theITEMScount = theTAGcntr;

			CMOEtools.sleep (0);

			// White Out Target Table
			// ----------------------------------------------------------------
			for (den=0; den<theITEMScount; den++)
			{
				theITEMname = lpNAMESarray[den];
				// Names already had spaces removed during header parsing, so this changes nothing
				// for them.
				theTAGname = CMOEtools.remove_char (theITEMname, ' ');

				// Each tag starts at 8.00 with its header position as stream index, which matches
				// the buffer index used when sending.
				theTAGtable[den] = new ITEM_DEF (theTAGname, den, defaultVALUE);
			}

			CMOEtools.sleep (0);

			// Load Files
			// ----------------------------------------------------------------
			lvREFRESHlist.Items.Clear();
			// Cleared before loading so the rows line up with tag indexes 0..theTAGcntr-1, as the
			// refresh delegate assumes.
			lvREFRESHlist.Update();
			lvREFRESHlist.Refresh();

			CMOEtools.sleep (20);

			// Load List View
			// ----------------------------------------------------------------
			for (den=0; den<theITEMScount; den++)
			{
				// Columns follow the headers: ItemId, Value, Quality.
				tagFORMATarray[0] = theTAGtable[den].lpTAGname;
				tagFORMATarray[1] = theTAGtable[den].theREAL4value.ToString();
				tagFORMATarray[2] = theTAGtable[den].lpSTATUSvalue;
				
				ListViewItem lvi = new ListViewItem (tagFORMATarray);

					lvREFRESHlist.Items.Add (lvi);
			}

			return 0;
		}

		// ------------------------------------------------------------------------
		public int OnAssignStartupValues (string _lpNAMEstring, string _lpVALUEstring)
		{
			// Check Configuration File For Parameters To Override
			// ----------------------------------------------------------------
			int sw;
			// Returns -1 only when the key or the value is null; unknown keys are ignored and
			// return 0.
			bool present = true;
			string mst = "Default Log Message";

			if (_lpNAMEstring  == null)  present = false;
			if (_lpVALUEstring == null)  present = false;

			while ( present )
			{
				CMOEtools.sleep (0);

				// Check For Data File
				// ------------------------------------------------------------
				sw = CMOEtools.stricmp (_lpNAMEstring, "data_source");

				// Every key is compared against each name with no else, so at most the matching
				// branch changes anything.
				if (sw == 0)
				{
					lpDATAsource = _lpVALUEstring;
					mst = "CSV-Based Data Source = " + lpDATAsource;
				}

				// Check For Multicast Client Server Interface Address
				sw = CMOEtools.stricmp (_lpNAMEstring, "multicast_port");
				if (sw == 0)
				{
					// Ports and times are converted through atoi and stored as they come back,
					// without range checks here.
					mcastSERVERport = CMOEtools.atoi (_lpVALUEstring);
					mst = "Multicast Server Port = " + mcastSERVERport.ToString();
				}

				// Check For Multicast Client Network Interface Address
				sw = CMOEtools.stricmp (_lpNAMEstring, "interface_address");
				if (sw == 0)
				{
					mcastIFaddr = _lpVALUEstring;
					mst = "Multicast Client Interface Address = " + mcastIFaddr;
				}

				// Check For TCPIP Server Port Number
				sw = CMOEtools.stricmp (_lpNAMEstring, "tcpip_port");
				if (sw == 0)
				{
					tcpipSERVERport = CMOEtools.atoi (_lpVALUEstring);
					mst = "TCPIP Server Port = " + tcpipSERVERport.ToString();
				}

				// Check For TCPIP Server Interface 127.0.0.1, "0. 0.0.0"
				sw = CMOEtools.stricmp (_lpNAMEstring, "tcpip_host");
				if (sw == 0)
				{
					tcpipSERVERhost = _lpVALUEstring;
					mst = "TCPIP Server Host = " + tcpipSERVERhost;
				}

				// Check For Multicast Period In Milliseconds
				sw = CMOEtools.stricmp (_lpNAMEstring, "multicast_period");
				if (sw == 0)
				{
					// Read once by REFRESH_Thread at start for the display and status limits, and
					// every cycle for the sleep.
					theMCASTperiod = CMOEtools.atoi (_lpVALUEstring);
					mst = "Multicast Period <msecs> = " + theMCASTperiod.ToString();
				}

				// Check For Line Delay In Milliseconds
				sw = CMOEtools.stricmp (_lpNAMEstring, "line_delay");
				if (sw == 0)
				{
					theDELAYmsecs = CMOEtools.atoi (_lpVALUEstring);
					mst = "Line Delay <msecs> = " + theDELAYmsecs.ToString();
				}

				break;
			}

			while ( present )
			{
				CMOEtools.sleep (0);

				// Check For Minimize Flag
				// ---------------------------
				sw = CMOEtools.stricmp (_lpNAMEstring, "minimize");
				if (sw == 0)
				{
					// Only "yes", "true" and "on" turn a flag on; any other value turns it off.
					if (CMOEtools.stricmp (_lpVALUEstring, "yes") == 0)
						flgMINIMIZEapp = true;
					else
					if (CMOEtools.stricmp (_lpVALUEstring, "true") == 0)
						flgMINIMIZEapp = true;
					else
					if (CMOEtools.stricmp (_lpVALUEstring, "on") == 0)
						flgMINIMIZEapp = true;
					else
						flgMINIMIZEapp = false;
				}

				// Check For Log Debug Enable Flag
				// ---------------------------
				sw = CMOEtools.stricmp (_lpNAMEstring, "log_debug");
				if (sw == 0)
				{
					if (CMOEtools.stricmp (_lpVALUEstring, "yes") == 0)
						flgLOGdebug = true;
					else
					if (CMOEtools.stricmp (_lpVALUEstring, "true") == 0)
						flgLOGdebug = true;
					else
					if (CMOEtools.stricmp (_lpVALUEstring, "on") == 0)
						flgLOGdebug = true;
					else
						flgLOGdebug = false;
				}

				// Check For Deep Debug Enable Flag
				// ----------------------------
				sw = CMOEtools.stricmp (_lpNAMEstring, "deep_debug");
				if (sw == 0)
				{
					if (CMOEtools.stricmp (_lpVALUEstring, "yes") == 0)
						flgDEEPdebug = true;
					else
					if (CMOEtools.stricmp (_lpVALUEstring, "true") == 0)
						flgDEEPdebug = true;
					else
					if (CMOEtools.stricmp (_lpVALUEstring, "on") == 0)
						flgDEEPdebug = true;
					else
						flgDEEPdebug = false;
				}

				break;
			}

			while ( present )
			{
				CMOEtools.sleep (0);
				break;
			}

			// Runs after every setting, so deep debug forces log debug regardless of order:
			// "deep_debug=yes" then "log_debug=no" still ends with log debug on.
			if (flgDEEPdebug) flgLOGdebug = true;

			// Successful (No flgSHUTDOWNapp)
			if ( !present )
				return -1;

			return 0;
		}

		// ------------------------------------------------------------------------
		public int OnReportCommParameters ()
		{
			// Logs the effective network settings after the ini file has been applied.
			bool present = true;
			string mst = "Default Log Message";

			while ( present )
			{
				CMOEtools.sleep (0);

				mst = "Data Source = " + lpDATAsource;
				CMOEtools.LogIt (mst);

				mst = "Multicast Client Interface Address = " + mcastIFaddr;
				CMOEtools.LogIt (mst);

				mst = "Multicast Server Address = " + mcastSERVERaddr;
				CMOEtools.LogIt (mst);

				mst = "Multicast Server Port = " + mcastSERVERport.ToString();
				CMOEtools.LogIt (mst);

				mst = "TCPIP Server Host = " + tcpipSERVERhost;
				CMOEtools.LogIt (mst);

				mst = "TCPIP Server Port = " + tcpipSERVERport.ToString();
				CMOEtools.LogIt (mst);

				break;
			}

			while ( present )
			{
				CMOEtools.sleep (0);
				break;
			}

			// Successful (No flgSHUTDOWNapp)
			if ( !present )
				return -1;

			return 0;
		}

        // ------------------------------------------------------------------------
		//                            Contained Threads
        // ------------------------------------------------------------------------
		
		private void UPDATE_Thread()
		{
			// Replays the file endlessly; each pass ends at end of file, a parse error or
			// shutdown, then waits 100 ms.
			for( ; ; )
			{
				OnParseDataSource();

				System.Threading.Thread.Sleep(100);

				// Stop Once The "lpSTOPupdate" Event Has Been Created At Shutdown
				if ( lpSTOPupdate != null )
				{
					lpSTOPupdate.Set ();
					break;
				}
			}
		}

		// ------------------------------------------------------------------------
		private void REFRESH_Thread()
		{
			// Cycle: copy values, maybe refresh the list view, send one packet, sleep the period,
			// maybe update status, then check for stop.
			int bufLENGTH, theMCASTsize;
			float vf;
			byte[] theVALUEstring;
			string mst;

			string msg = "Default Log Message";

			theUPDATEcntr = 0;
			// Both limits are fixed for the thread's lifetime, since theMCASTperiod isn't changed
			// after startup.
			theUPDATElimit = OnRefreshDisplayLimit (theMCASTperiod);

			theSTATUScntr = 0;
			theSTATUSlimit = OnStatusDisplayLimit (theMCASTperiod);

			// Posted to the window's thread because only that thread may touch the text boxes.
			if ( IsHandleCreated )
				BeginInvoke (new MethodInvoker (OnUpdateConfigDisplay));
			CMOEtools.sleep (0);

			for( ; ; )
			{
				// Load Data Value Table
				// ----------------------------------------------------------------
				theSTATUScntr++;
				theUPDATEcntr++;

				for (int vs=0; vs<theTAGcntr; vs++)
				{
					// Get Value For This Variable
					vf = theVALUEStable[vs];
					// Keeps the tag table's value current for the list view refresh posted below.
					theTAGtable[vs].set_value (vf);

					// Get ByteArray Value For This Variable
					mst = vf.ToString();
					// The value goes into the native buffer as the bytes of its text form, not as
					// a binary float.
					theVALUEstring = CMOEtools.StrToByteArray (mst);

					// Set Value In Buffer
					elronex_tcpip_data_set_value (vs, theVALUEstring);
				}

				// Counter was already incremented this cycle, so a limit of 5 refreshes on every
				// sixth cycle.
				if ( theUPDATEcntr > theUPDATElimit )
				{
					// Refresh User Interface (On The Thread That Owns The Window)
	                // ------------------------------------------------------------
					theUPDATEcntr = 0;

					if ( IsHandleCreated )
						BeginInvoke ((MethodInvoker) delegate
						{
							// Runs on the window thread; keeps the name cell and replaces the
							// value and quality cells in place.
							for (int vh=0; vh<lvREFRESHlist.Items.Count; vh++)
							{
								while ( lvREFRESHlist.Items[vh].SubItems.Count > 1 )
									lvREFRESHlist.Items[vh].SubItems.RemoveAt (1);

								lvREFRESHlist.Items[vh].SubItems.Add (theTAGtable[vh].theREAL4value.ToString());
								lvREFRESHlist.Items[vh].SubItems.Add (theTAGtable[vh].lpSTATUSvalue);
							}
						});
				}

				// Packetize And Broadcast Data Updates
				// ----------------------------------------------------------------
				while (true)
				{
					// A fresh 16000-byte array per send; the native call reports how much of it
					// holds data.
					byte[] lpOUTbuffer = new byte[16000];

					// Fetch Data Set From Buffer
					bufLENGTH = elronex_tcpip_data_get_buffer (lpOUTbuffer);
					CMOEtools.sleep (0);

					// Sends only the filled length; the returned size is used only for deep-debug
					// logging.
					theMCASTsize = TSILxDataWriter.send_byte_array (lpOUTbuffer, bufLENGTH);

					dataPACKETcntr++;
					// Wraps after 999999 back to 0, so the displayed count stays at six digits.
					if ( dataPACKETcntr > 999999 )
						dataPACKETcntr = 0;

					break;
				}

				// User Configurable Delay Between Updates (Milliseconds)
				System.Threading.Thread.Sleep (theMCASTperiod);

				// Status counter runs independently of the display counter; with limit 15 the
				// packet count updates every sixteenth cycle.
				if ( theSTATUScntr > theSTATUSlimit )
				{
					theSTATUScntr = 0;
					if ( IsHandleCreated )
						BeginInvoke (new MethodInvoker (OnUpdateStatusDisplay));

					if (flgDEEPdebug)
					{
						msg = "  DEBUG - Update; Length = " + bufLENGTH;
						CMOEtools.LogIt (msg);

						msg = "  DEBUG - Update; SIZE = " + theMCASTsize;
						CMOEtools.LogIt (msg);
					}
				}

				// Stop Once The "lpSTOPrefresh" Event Has Been Created At Shutdown
				if ( lpSTOPrefresh != null )
				{
					// Checked only here, after a full cycle, so a stop request always waits
					// through one send and one period sleep.
					lpSTOPrefresh.Set ();
					break;
				}
			}
		}



		// ------------------------------------------------------------------------
		public int OnInitializeDataServers ()
		{
			// Configure For CVT Interface
			// ----------------------------------------------------------------
			bool present = true;
			// Tracks whether the multicast writer opened; the name server steps below run only
			// when it did.
			bool opened = false;
			string ls = "Default Log Message";

			while ( present )
			{
				// Configure And Open Multicast WRITER Interface
				// ----------------------------------------------------------------
				TSILxDataWriter.open (mcastSERVERport, mcastSERVERaddr, mcastIFaddr);

				CMOEtools.sleep (0);

				// Check For Success
				// ----------------------------------------------------------------
				opened = TSILxDataWriter.is_open();
				if ( opened)
				{
					ls = "Multicast WRITER is open";
					CMOEtools.LogIt (ls);
				}
				else
				{
					ls = "ERROR - Unable To Open Multicast WRITER";
					CMOEtools.LogError (ls);
				}

				break;
			}

			// The bitwise & evaluates both flags; a closed writer skips this block and the tag
			// registration, leaving flgSERVERSok false.
			while ( present & opened )
			{
				CMOEtools.sleep (0);

				// Use A Specific Interface Unless The Host Is "any"
			 	if ( string.Equals ( tcpipSERVERhost, "any", StringComparison.OrdinalIgnoreCase) )
					useTCPIPifaddr = false;
				else
					useTCPIPifaddr = true;

				// A host of "any" in any letter case leaves the server on its default interface;
				// any other value is passed as the interface address.
				TSILxNameServer.open (tcpipSERVERport);

				if ( useTCPIPifaddr )
					TSILxNameServer.set_interface_address (tcpipSERVERhost);

				break;
			}

			while ( present & opened)
			{
				int vs;
				int tagCNT = 0;

				CMOEtools.sleep (0);

				// ------------------------------------------------------------
				TSILxNameServer.clear_long_tag_list();
				// Tag names come from each row's first column, so this relies on
				// OnInitializeRefreshList having already filled the list.
				for (vs=0; vs<lvREFRESHlist.Items.Count; vs++)
				{
					String ss = lvREFRESHlist.Items[vs].Text;

					if (flgDEEPdebug)
					{
						ls = "  DEBUG - Adding Tag = " + ss;
						CMOEtools.LogIt (ls);
					}

					TSILxNameServer.add_long_tag_name (ss);
					tagCNT++;
				}

				flgSERVERSrunning = false;					// For Shutdown
				CMOEtools.sleep (25);

				// The native buffer is sized to the registered tag count before the server starts
				// taking requests.
				elronex_tcpip_data_set_size (tagCNT);
				TSILxNameServer.start();
				flgSERVERSrunning = true;

				ls = "The Name Server is Accepting Client Requests";
				CMOEtools.LogIt (ls);

				break;
			}

			while ( present)
			{
				CMOEtools.sleep (0);
				break;
			}

			// True only when the writer opened and the name server started; Dispose uses it to
			// decide whether to close the writer.
			if ( !opened || !flgSERVERSrunning )
				flgSERVERSok = false;
			else
				flgSERVERSok = true;

			// Successful (No flgSHUTDOWNapp)
			if ( !present )
				return -1;

			return 0;
		}

		// ------------------------------------------------------------------------
		protected void OnUpdateStatusDisplay()
		{
			// Invoked through BeginInvoke from the refresh thread, so it runs on the window's
			// thread.
			bool present = true;
			string ds = " ";

			while ( present )
			{
				CMOEtools.sleep (0);

				// Update Counter Status
				// ----------------------------------------------------------------
				ds = "Data Packets   = " + dataPACKETcntr.ToString() + "\r\n";
				tbxSTATUSarea.Text = ds;

				ds = "\r\n";
				tbxSTATUSarea.Text += ds;

				// We're Done
				return;
			}
		}

		// ------------------------------------------------------------------------
		protected void OnUpdateConfigDisplay()
		{
			// Posted once when the refresh thread starts; shows the settings in effect after the
			// ini file was read.
			bool present = true;
			string ds = " ";

			while ( present )
			{
				CMOEtools.sleep (0);

				// Update Configuration Display
				// ----------------------------------------------------------------
				ds = "Data Source     = " + lpDATAsource + "\r\n";
				tbxCONFIGarea.Text = ds;

				// ds still holds the data source line, so this assignment shows both lines before
				// the blank line is appended.
				ds = ds + "Line Delay      = " + theDELAYmsecs.ToString() + "  msecs\r\n";
				tbxCONFIGarea.Text = ds;

				ds = "\r\n";
				tbxCONFIGarea.Text += ds;

				ds = "TCPIP Server Port = " + tcpipSERVERport.ToString() + "\r\n";
				tbxCONFIGarea.Text += ds;

				ds = "TCPIP Server Interface = " + tcpipSERVERhost + "\r\n";
				tbxCONFIGarea.Text += ds;

				ds = "\r\n";
				tbxCONFIGarea.Text += ds;

				ds = "MCAST Server Port = " + mcastSERVERport.ToString() + "\r\n";
				tbxCONFIGarea.Text += ds;

				ds = "MCAST Server Address = " + mcastSERVERaddr + "\r\n";
				tbxCONFIGarea.Text += ds;

				ds = "MCAST Server Interface = " + mcastIFaddr + "\r\n";
				tbxCONFIGarea.Text += ds;

				ds = "\r\n";
				tbxCONFIGarea.Text += ds;

				ds = "Multicast Period = " + theMCASTperiod.ToString() + "  msecs\r\n";
				tbxCONFIGarea.Text += ds;

				// We're Done
				return;
			}
		}

		// ========================================================================
		public class ITEM_DEF
		{
			// --------------------------------------------------------------------

			// Configuration Structure
			public string lpTAGname;
			/// <summary>
			/// Shown in the list view's Quality column.
			/// </summary>
			public string lpSTATUSvalue;
			public Single theREAL4value;
			/// <summary>
			/// Equals the tag's position in the header, which is also its index in theVALUEStable
			/// and in the native buffer.
			/// </summary>
			public int    theSTREAMindex;

			// ---------------------------- Begin -------------------------------
			public ITEM_DEF (string _lpTAGname, int _theSTREAMindex, Single _theREAL4value)
			{
				// Every tag starts with status "ok".
				lpSTATUSvalue  = "ok";
				lpTAGname      = _lpTAGname;
				theSTREAMindex =  _theSTREAMindex;
				theREAL4value  = _theREAL4value;
			}

			// --------------------------------------------------------------------
			public void set_value (Single _theREAL4value)
			{
				// Called by the refresh thread once per cycle with the latest parsed value.
				theREAL4value = _theREAL4value;
			}

			// --------------------------------------------------------------------
			public void set_status (string _lpSTATUSvalue)
			{
				lpSTATUSvalue = _lpSTATUSvalue;
			}
		}
	}
}
