/*
 * Round-trips settings through a new temporary file. Reading a missing file fails, and writes
 * create sections, replace an existing key and add a key to an existing section. Reads then find
 * each value, or fail for an absent key or section.
 */
using System;
using System.IO;
using Xunit;

namespace BRILERIA
{
	public class IniFileTests
	{
		[Fact]
		public void ReadsWritesReplacesAndAddsSections()
		{
			IniFile			MyIniFile = new IniFile();
			string			FileName = Path.Combine( Path.GetTempPath(), Guid.NewGuid().ToString() + ".ini" );
			string			Value = "";

			Assert.False( MyIniFile.ReadProfileString( FileName, "NOISE", "LASTALARMTIME", ref Value ) );

			Assert.True( MyIniFile.WriteProfileString( FileName, "NOISE", "LASTALARMTIME", "2026-01-02 03:04:05" ) );
			// An empty value is stored as KEY= and reads back as "" with true, unlike an absent
			// key.
			Assert.True( MyIniFile.WriteProfileString( FileName, "DOOR", "LASTALARMTIME", "" ) );
			Assert.True( MyIniFile.WriteProfileString( FileName, "NOISE", "LASTALARMTIME", "2026-05-06 07:08:09" ) );
			// COUNT is inserted after LASTALARMTIME inside NOISE even though the DOOR section now
			// follows it.
			Assert.True( MyIniFile.WriteProfileString( FileName, "NOISE", "COUNT", "1" ) );

			Assert.True( MyIniFile.ReadProfileString( FileName, "NOISE", "LASTALARMTIME", ref Value ) );
			Assert.Equal( "2026-05-06 07:08:09", Value );
			Assert.True( MyIniFile.ReadProfileString( FileName, "NOISE", "COUNT", ref Value ) );
			Assert.Equal( "1", Value );
			Assert.True( MyIniFile.ReadProfileString( FileName, "DOOR", "LASTALARMTIME", ref Value ) );
			Assert.Equal( "", Value );
			Assert.False( MyIniFile.ReadProfileString( FileName, "DOOR", "COUNT", ref Value ) );
			Assert.False( MyIniFile.ReadProfileString( FileName, "UPS", "LASTALARMTIME", ref Value ) );

			File.Delete( FileName );
		}
	}
}
