/*
 * Reads and writes key=value settings under [Section] headers in a text file, rewriting the whole
 * file on each write. Both public methods load every line and call FindKey. FindKey returns the
 * key's line and, through SectionEnd, the line just after the section's last non-blank line, which
 * is where a new key goes. Any exception, such as an unreadable file, makes either method return
 * false instead of throwing.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace BRILERIA
{
	public class IniFile
	{

		/******************************/
		/*         外部函數宣告       */
		/******************************/

		/*---------------------------------*/
		/*  讀設定值, 找不到時回 false     */
		/*---------------------------------*/

		public bool ReadProfileString( string FileName, string Section, string Key, ref string Value )
		{
			try
			{
				if ( !File.Exists( FileName ) )
					return false;

				List<string>	Lines = new List<string>( File.ReadAllLines( FileName ) );
				int				SectionEnd;
				int				KeyLine = FindKey( Lines, Section, Key, out SectionEnd );

				if ( KeyLine < 0 )
					return false;

				// Takes everything after the first '=' and trims it, so "KEY = a=b" yields "a=b".
				// Value stays untouched whenever false is returned.
				Value = Lines[KeyLine].Substring( Lines[KeyLine].IndexOf( '=' ) + 1 ).Trim();
				return true;
			}
			catch ( System.Exception MyError )
			{
				string d1 = MyError.Message;
				return false;
			}
		}

		/*---------------------------------*/
		/*  寫設定值, 無檔案或區段時建立   */
		/*---------------------------------*/

		public bool WriteProfileString( string FileName, string Section, string Key, string Value )
		{
			try
			{
				List<string>	Lines = new List<string>();
				int				SectionEnd;
				int				KeyLine;

				if ( File.Exists( FileName ) )
					Lines.AddRange( File.ReadAllLines( FileName ) );

				KeyLine = FindKey( Lines, Section, Key, out SectionEnd );
				if ( KeyLine >= 0 )
				{
					// The replaced line is written as Key=Value, losing any spacing or different
					// letter case of the old key.
					Lines[KeyLine] = Key + "=" + Value;
				}
				else if ( SectionEnd >= 0 )
				{
					// Inserting at SectionEnd keeps the key inside its section even when blank
					// lines or another section follow.
					Lines.Insert( SectionEnd, Key + "=" + Value );
				}
				else
				{
					// When neither the key nor the section exists, both are appended at the end of
					// the file, which is created if missing.
					Lines.Add( "[" + Section + "]" );
					Lines.Add( Key + "=" + Value );
				}

				File.WriteAllLines( FileName, Lines.ToArray() );
				return true;
			}
			catch ( System.Exception MyError )
			{
				string d1 = MyError.Message;
				return false;
			}
		}


		/******************************/
		/*         內部函數宣告       */
		/******************************/

		/*---------------------------------*/
		/*  找鍵所在行, 找不到回 -1;       */
		/*  SectionEnd 為區段末行之後一行  */
		/*---------------------------------*/

		private static int FindKey( List<string> Lines, string Section, string Key, out int SectionEnd )
		{
			bool		InSection = false;
			string		Line;
			int			i = 0;

			SectionEnd = -1;
			for ( i = 0; i < Lines.Count; i++ )
			{
				Line = Lines[i].Trim();
				if ( Line.StartsWith( "[" ) && Line.EndsWith( "]" ) )
				{
					// Section names compare without case after trimming. Any other header ends
					// InSection, so keys in later sections never match. If a section appears twice
					// and the key is absent, SectionEnd follows the last one.
					InSection = String.Equals( Line.Substring( 1, Line.Length - 2 ).Trim(), Section, StringComparison.OrdinalIgnoreCase );
					if ( InSection )
						SectionEnd = i + 1;
				}
				else if ( InSection && ( Line != "" ) )
				{
					SectionEnd = i + 1;
					// Requires an '=' after the first character. A line without one, or starting
					// with it, only extends SectionEnd, and the first matching key in the section
					// wins.
					if ( ( Line.IndexOf( '=' ) > 0 ) &&
						String.Equals( Line.Substring( 0, Line.IndexOf( '=' ) ).Trim(), Key, StringComparison.OrdinalIgnoreCase ) )
						return i;
				}
			}

			return -1;
		}
	}
}
