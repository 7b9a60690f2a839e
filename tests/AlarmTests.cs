/*
 * Drives a single Alarm built over a shared AlarmCollection through loopback UDP sockets.
 * StateSock receives the local state messages, while ServerSock stands as the communication
 * server: it receives reports and sends confirmations back. AlarmFixture writes the configuration
 * files before Alarm is created, and the xUnit collection fixture shares that one instance across
 * every test, so each test sees alarm states left by earlier ones. Expected reports are built from
 * Content, the station name written to NMTSTATION.ini, and times formatted by At. Checks poll
 * through WaitFor rather than testing once.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace BRILERIA
{
	/*---------------------------------*/
	/*  一個行程只有一個 Alarm: 先寫設定 */
	/*  檔, 再建立, 所有測試共用         */
	/*---------------------------------*/

	public class AlarmFixture : IDisposable
	{
		/// <summary>
		/// Parent of the current directory. The tests expect Alarm to read its settings from, and
		/// write its records under, DataCardDir below it.
		/// </summary>
		public static readonly string	BasePath = Directory.GetParent( Directory.GetCurrentDirectory() ).FullName;
		public static readonly string	DataCardDir = Path.Combine( BasePath, "datacard" );
		public static readonly string	AlarmIniFile = Path.Combine( DataCardDir, "configure", "ALARM.ini" );

		public AlarmCollection			NMTAlarmCol = new AlarmCollection();
		public Alarm					NMTAlarm;
		/// <summary>
		/// Field initializers run before the constructor body creates Alarm, so both sockets are
		/// bound before Alarm sends anything. ServerSock binds the address COMMSEVERIP names in
		/// NMTSTATION.ini.
		/// </summary>
		public UdpClient				StateSock = new UdpClient( new IPEndPoint( IPAddress.Loopback, 28021 ) );
		public UdpClient				ServerSock = new UdpClient( new IPEndPoint( IPAddress.Parse( "127.0.0.2" ), 7227 ) );

		public AlarmFixture()
		{
			// Removing the old datacard tree starts each run with fresh ini files and no record
			// files.
			if ( Directory.Exists( DataCardDir ) )
				Directory.Delete( DataCardDir, true );
			Directory.CreateDirectory( Path.Combine( DataCardDir, "configure" ) );
			File.WriteAllText( Path.Combine( DataCardDir, "configure", "NMTSTATION.ini" ),
				"[COMMON]\r\nNMTNAME=TEST01\r\nCOMMSEVERIP=127.0.0.2\r\n" );
			// A UPS section holding LASTALARMTIME makes Alarm start with an open UPS alarm, which
			// BringsBackAnAlarmOpenAtStartAndReportsItsClose checks.
			File.WriteAllText( AlarmIniFile, "[UPS]\r\nLASTALARMTIME=2026-01-02 03:04:05\r\n" );

			// A Receive that waits past this many milliseconds throws; inside WaitFor that counts
			// as one failed poll.
			StateSock.Client.ReceiveTimeout = 15000;
			ServerSock.Client.ReceiveTimeout = 1000;
			NMTAlarm = new Alarm( NMTAlarmCol );
		}

		public void Dispose()
		{
			NMTAlarm.Dispose();
			StateSock.Close();
			ServerSock.Close();
		}
	}

	[CollectionDefinition( "Alarm" )]
	public class AlarmCollectionDefinition : ICollectionFixture<AlarmFixture>
	{
	}

	[Collection( "Alarm" )]
	public class AlarmTests
	{
		private AlarmFixture		Fixture;

		public AlarmTests( AlarmFixture MyFixture )
		{
			Fixture = MyFixture;
		}

		/// <summary>
		/// Gives the date as yyyyMMdd without separators, then a space and 24-hour time.
		/// </summary>
		private static string At( DateTime Time )
		{
			return Time.ToString( "yyyyMMdd HH:mm:ss" );
		}

		private static bool WaitFor( Func<bool> Condition )
		{
			// Up to 50 polls 200 ms apart, about 10 seconds plus the time each Condition takes; an
			// exception counts as not yet true.
			for ( int i = 0; i < 50; i++ )
			{
				try
				{
					if ( Condition() )
						return true;
				}
				catch ( System.Exception MyError )
				{
					string d1 = MyError.Message;
				}
				Thread.Sleep( 200 );
			}
			return false;
		}

		private static bool LastAlarmTimeIs( string Section, string Expected )
		{
			string			Value = null;

			// Value is captured by the lambda and refilled on each poll; a missing file or key
			// simply fails that poll.
			return WaitFor( () => new IniFile().ReadProfileString( AlarmFixture.AlarmIniFile, Section, "LASTALARMTIME", ref Value ) && ( Value == Expected ) );
		}

		private bool WaitReport( string Report )
		{
			IPEndPoint		From = null;

			// Each poll takes one datagram and discards it if it differs, so other reports queued
			// ahead of the expected one are skipped.
			return WaitFor( () => Encoding.ASCII.GetString( Fixture.ServerSock.Receive( ref From ) ) == Report );
		}

		private void TurnOn( AlarmInfo Unit )
		{
			// The expected START report carries this start time and an empty close-time field.
			Unit.StartTime = DateTime.Now;
			Unit.WorkPoint = AlarmInfo.AlarmStatus.On;
			Assert.True( WaitReport( Unit.Content + ",TEST01," + At( Unit.StartTime ) + ",START,,\r\n" ) );
		}

		private void Answer( string Confirm )
		{
			byte[]			ConfirmData = Encoding.ASCII.GetBytes( Confirm );

			// Confirmations go to loopback port 7227, where the tests expect Alarm to listen.
			Fixture.ServerSock.Send( ConfirmData, ConfirmData.Length, new IPEndPoint( IPAddress.Loopback, 7227 ) );
		}

		private void Answer( AlarmInfo Unit, string Cmd )
		{
			Answer( Unit.Content + ",TEST01," + At( Unit.StartTime ) + "," + Cmd + ",,\r\n" );
		}

		[Fact]
		public void ReportsStartThenWatchToLocalMonitors()
		{
			IPEndPoint		From = null;

			// No other test reads StateSock, so these are the first two datagrams Alarm sent after
			// creation.
			Assert.Equal( "ALARM=START", Encoding.ASCII.GetString( Fixture.StateSock.Receive( ref From ) ) );
			Assert.Equal( "ALARM=WATCH", Encoding.ASCII.GetString( Fixture.StateSock.Receive( ref From ) ) );
			Assert.True( Fixture.NMTAlarm.IsAlive );
		}

		[Fact]
		public void KeepsRunningWithoutTheCommServerAddress()
		{
			// A separate station process runs under mono, leaving the shared fixture alone.
			// RunDir's parent holds datacard, matching how BasePath is the parent of the current
			// directory, and its NMTSTATION.ini has no COMMSEVERIP.
			string			RunDir = Path.Combine( AlarmFixture.BasePath, "nocommserver", "run" );
			string			ConfigureDir = Path.Combine( AlarmFixture.BasePath, "nocommserver", "datacard", "configure" );

			Directory.CreateDirectory( RunDir );
			Directory.CreateDirectory( ConfigureDir );
			File.WriteAllText( Path.Combine( ConfigureDir, "NMTSTATION.ini" ), "[COMMON]\r\nNMTNAME=TEST01\r\n" );

			ProcessStartInfo	Start = new ProcessStartInfo( "mono", "\"" + typeof( Alarm ).Assembly.Location + "\"" );
			Start.WorkingDirectory = RunDir;
			Start.UseShellExecute = false;
			Start.RedirectStandardInput = true;
			Start.EnvironmentVariables["MONO_IOMAP"] = "all";

			Process			Station = Process.Start( Start );
			// Still running after 3 s shows the missing address did not stop it. Closing stdin
			// ends the sensor loop in Main, which must then exit with code 0.
			Assert.False( Station.WaitForExit( 3000 ) );
			Station.StandardInput.Close();
			Assert.True( Station.WaitForExit( 10000 ) );
			Assert.Equal( 0, Station.ExitCode );
		}

		[Fact]
		public void SendsNoReportWhileTheModuleIsOffAndResumesAtWatch()
		{
			AlarmInfo		Door = Fixture.NMTAlarmCol.Door;
			IPEndPoint		From = null;

			Assert.True( WaitFor( () => Fixture.NMTAlarm.WorkPoint == Alarm.AlarmModuleStatus.Watch ) );
			// While the module is Off, the door alarm raised below must produce no START report;
			// the sleeps give Alarm time to act on each change.
			Fixture.NMTAlarm.WorkPoint = Alarm.AlarmModuleStatus.Off;
			Thread.Sleep( 2000 );
			Door.StartTime = DateTime.Now;
			Door.WorkPoint = AlarmInfo.AlarmStatus.On;
			Thread.Sleep( 3000 );

			string			Start = "NMTDOOROPENED,TEST01," + At( Door.StartTime ) + ",START,,\r\n";
			Assert.Equal( Alarm.AlarmModuleStatus.Off, Fixture.NMTAlarm.WorkPoint );
			// Reads every datagram already queued, failing if any is the door START.
			while ( Fixture.ServerSock.Available > 0 )
				Assert.NotEqual( Start, Encoding.ASCII.GetString( Fixture.ServerSock.Receive( ref From ) ) );

			Fixture.NMTAlarm.WorkPoint = Alarm.AlarmModuleStatus.Watch;
			Assert.True( WaitReport( Start ) );
			// CONFIRMSTART moves the door alarm to WaitTransmit, so it is not reported again to
			// later tests.
			Answer( Door, "CONFIRMSTART" );
		}

		[Fact]
		public void ReportsDoorStartAndCloseAndFilesItsRecord()
		{
			AlarmInfo		Door = Fixture.NMTAlarmCol.Door;

			TurnOn( Door );
			// While the alarm is open, its start time is kept in ALARM.ini under its section as
			// yyyy-MM-dd HH:mm:ss; after the close it must be empty.
			Assert.True( LastAlarmTimeIs( "DOOR", Door.StartTime.ToString( "yyyy-MM-dd HH:mm:ss" ) ) );

			Door.CloseTime = DateTime.Now;
			Door.WorkPoint = AlarmInfo.AlarmStatus.Off;
			Assert.True( WaitReport( "NMTDOOROPENED,TEST01," + At( Door.StartTime ) + ",CLOSE," + At( Door.CloseTime ) + ",\r\n" ) );

			// The file name is the start time, then 02, then .alm. The body is the station name,
			// both times and Content padded to 50 characters, and it must appear in both
			// storefile/alarm and ftp/warehouse/0001.
			string			FileName = Door.StartTime.ToString( "yyyyMMddHHmmss" ) + "02.alm";
			string			Record = "TEST01" + At( Door.StartTime ) + At( Door.CloseTime ) + "NMTDOOROPENED".PadRight( 50 );
			Assert.True( WaitFor( () => File.ReadAllText( Path.Combine( AlarmFixture.DataCardDir, "storefile", "alarm", FileName ) ) == Record ) );
			Assert.Equal( Record, File.ReadAllText( Path.Combine( AlarmFixture.DataCardDir, "ftp", "warehouse", "0001", FileName ) ) );
			Assert.True( LastAlarmTimeIs( "DOOR", "" ) );
		}

		[Fact]
		public void BringsBackAnAlarmOpenAtStartAndReportsItsClose()
		{
			AlarmInfo		UPS = Fixture.NMTAlarmCol.UPS;

			// The UPS alarm was restored from ALARM.ini at startup as WaitTransmit with the stored
			// start time, so only its CLOSE is reported.
			Assert.Equal( AlarmInfo.AlarmStatus.WaitTransmit, UPS.WorkPoint );
			Assert.Equal( new DateTime( 2026, 1, 2, 3, 4, 5 ), UPS.StartTime );

			UPS.CloseTime = DateTime.Now;
			UPS.WorkPoint = AlarmInfo.AlarmStatus.Off;
			Assert.True( WaitReport( "NMT220VPOWEROFF,TEST01,20260102 03:04:05,CLOSE," + At( UPS.CloseTime ) + ",\r\n" ) );
			Assert.True( LastAlarmTimeIs( "UPS", "" ) );
		}

		[Fact]
		public void ConfirmStartStopsTheReportsAndConfirmCloseEndsTheAlarm()
		{
			AlarmInfo		Noise = Fixture.NMTAlarmCol.Noise;

			TurnOn( Noise );
			Answer( Noise, "CONFIRMSTART" );
			// A matching CONFIRMSTART moves On to WaitTransmit. Off then leads to WaitCloseConfirm
			// until a CONFIRMCLOSE returns the alarm to None.
			Assert.True( WaitFor( () => Noise.WorkPoint == AlarmInfo.AlarmStatus.WaitTransmit ) );

			Noise.CloseTime = DateTime.Now;
			Noise.WorkPoint = AlarmInfo.AlarmStatus.Off;
			Assert.True( WaitFor( () => Noise.WorkPoint == AlarmInfo.AlarmStatus.WaitCloseConfirm ) );
			Answer( Noise, "CONFIRMCLOSE" );
			Assert.True( WaitFor( () => Noise.WorkPoint == AlarmInfo.AlarmStatus.None ) );
		}

		[Fact]
		public void IgnoresConfirmationsForOtherStationsStartTimesOrFieldCounts()
		{
			AlarmInfo		Door = Fixture.NMTAlarmCol.Door;

			TurnOn( Door );
			// Each of these three differs from a valid confirmation in one way: the station name,
			// a start time one second earlier, or one comma fewer. None may move the alarm off On.
			Answer( "NMTDOOROPENED,OTHER01," + At( Door.StartTime ) + ",CONFIRMSTART,,\r\n" );
			Answer( "NMTDOOROPENED,TEST01," + At( Door.StartTime.AddSeconds( -1 ) ) + ",CONFIRMSTART,,\r\n" );
			Answer( "NMTDOOROPENED,TEST01," + At( Door.StartTime ) + ",CONFIRMSTART,\r\n" );
			Thread.Sleep( 3000 );
			Assert.Equal( AlarmInfo.AlarmStatus.On, Door.WorkPoint );

			Answer( Door, "CONFIRMSTART" );
			Assert.True( WaitFor( () => Door.WorkPoint == AlarmInfo.AlarmStatus.WaitTransmit ) );
		}

		[Fact]
		public void TakesALongerConfirmationOnceTheConfirmRingHasWrapped()
		{
			AlarmInfo		Noise = Fixture.NMTAlarmCol.Noise;

			TurnOn( Noise );
			// Twenty one-byte datagrams arrive first; the full confirmation after them must still
			// move the alarm to WaitTransmit.
			for ( int i = 0; i < 20; i++ )
				Answer( "X" );
			Thread.Sleep( 3000 );

			Answer( Noise, "CONFIRMSTART" );
			Assert.True( WaitFor( () => Noise.WorkPoint == AlarmInfo.AlarmStatus.WaitTransmit ) );
		}
	}
}
