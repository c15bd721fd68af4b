/*
 * Static Helpers Shared By The Readers: Console Logging Prefixed With A Settable Tag, A Sleep
 * Wrapper, And C-Style String Routines For Splitting Name/Value Lines, Comparing, Parsing Integers
 * And Stripping Characters. The Tag Is Shared Static State, So A DefineEventTag Call Changes The
 * Prefix Of Every Later Log Line.
 */
using System;
using System.Threading;

namespace ElvoVia
{
	/// <summary>
	/// Logging And C-Style String Tools For The TSILx Readers.
	/// </summary>
	public class CMOEtools
	{
		private static string lpEVENTtag = "CMOEtools";

		// ------------------------------------------------------------------------
		public static void DefineEventTag (string _lpEVENTtag)
		{
			lpEVENTtag = _lpEVENTtag;
		}

		// ------------------------------------------------------------------------
		public static void LogIt (string _lpMESSAGE)
		{
			Console.WriteLine (lpEVENTtag + ": " + _lpMESSAGE);
		}

		public static void LogWarning (string _lpMESSAGE)
		{
			// With The Default Tag This Prints "CMOEtools: WARNING: text".
			LogIt ("WARNING: " + _lpMESSAGE);
		}

		public static void LogError (string _lpMESSAGE)
		{
			LogIt ("ERROR: " + _lpMESSAGE);
		}

		// ------------------------------------------------------------------------
		public static void sleep (int _theMILLIsecs)
		{
			Thread.Sleep (_theMILLIsecs);
		}

		// Text Before The First Separator, Trimmed; null Without One
		// ------------------------------------------------------------------------
		public static string split_name (string _lpLINE, char _theSEPARATOR)
		{
			int sn = _lpLINE.IndexOf (_theSEPARATOR);
			if ( sn < 0 )
				return null;

			return _lpLINE.Substring (0, sn).Trim();
		}

		// Text After The First Separator, Trimmed; null Without One
		// ------------------------------------------------------------------------
		public static string split_value (string _lpLINE, char _theSEPARATOR)
		{
			// Only The First Separator Counts, So "a=b=c" Split On '=' Gives Name "a" And Value
			// "b=c".
			int sn = _lpLINE.IndexOf (_theSEPARATOR);
			if ( sn < 0 )
				return null;

			return _lpLINE.Substring (sn + 1).Trim();
		}

		// ------------------------------------------------------------------------
		public static int stricmp (string _lpFIRST, string _lpSECOND)
		{
			// Ordinal And Culture-Free; The Result Is Negative, Zero Or Positive.
			return string.Compare (_lpFIRST, _lpSECOND, StringComparison.OrdinalIgnoreCase);
		}

		// Leading Integer As In C; 0 When There Is None
		// ------------------------------------------------------------------------
		public static int atoi (string _lpSTRING)
		{
			// Leading Whitespace Is Skipped As In C; A null Argument Throws.
			string ls = _lpSTRING.TrimStart();
			int sn = 0;
			int sign = 1;
			int value = 0;

			if ( ls.Length > 0 && (ls[0] == '-' || ls[0] == '+') )
			{
				if ( ls[0] == '-' ) sign = -1;
				sn++;
			}

			// Stops At The First Non-Digit, So "  -42abc" Gives -42 And A Lone "-" Gives 0; Digit
			// Runs Past int Range Wrap Around In An Unchecked Context.
			for ( ; sn<ls.Length && ls[sn] >= '0' && ls[sn] <= '9'; sn++)
				value = value * 10 + (ls[sn] - '0');

			return sign * value;
		}

		// ------------------------------------------------------------------------
		public static string remove_char (string _lpSTRING, char _theCHAR)
		{
			return _lpSTRING.Replace (_theCHAR.ToString(), "");
		}

		// NUL-Ended UTF-8 Bytes For The Native ELRONEX Interface
		// ------------------------------------------------------------------------
		public static byte[] StrToByteArray (string _lpSTRING)
		{
			return TSILxDataWriter.StrToByteArray (_lpSTRING);
		}
	}
}
