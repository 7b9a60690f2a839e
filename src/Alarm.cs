/*
 * Runs a station alarm module. The constructor reads the station name and server address from INI
 * files, restores alarms that were still open, and starts four background threads. One thread
 * checks the noise, door and UPS alarms in the shared AlarmCollection once a second. It sends
 * START or CLOSE lines to the server over UDP and keeps each alarm's last start time in the alarm
 * INI. On close it writes a fixed-layout .alm record, which is copied to an upload folder and
 * moved to a store folder. A receiver thread fills a 20-slot ring with UDP confirmations, and a
 * parser thread drains it to advance each alarm's state. A fourth thread repeatedly sends the
 * module state string to two local ports.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Net;
using System.Net.Sockets;

namespace BRILERIA
{
	public class Alarm
	{

        /******************************/
        /*           常數定義         */
        /******************************/


		private const int			MAX_BUFFER_SIZE = 4096;
		private const int			MAX_ALARM_DATA_SIZE = 512;

		/// <summary>
		/// Slot count of the confirmation ring; both PC_WriteIndex and PC_ProcIndex wrap back to 0
		/// when they reach it.
		/// </summary>
		private const int			MAX_ALARM_CONFIRM_BUFFER_NUM = 20;
		/// <summary>
		/// Alarm lines go to the server on this port, and RecvAlarmConfirmThread binds the same
		/// number locally to receive confirmations.
		/// </summary>
		private const int			ALARM_SEND_PORT = 7227;
		private const int			ALARM_RECV_CONFIRM_PORT = 7227;
		private const int			DEFAULT_ALARM_RTPACK_SEGMENT_NUM = 6;
		/// <summary>
		/// Width the alarm Content is padded to in the .alm record; PadRight only pads, so longer
		/// content is written at full length.
		/// </summary>
		private const int			NMT_ALARM_TYPE_SIZE = 50;

		private const string		NMT_FILE_TYPE_ALM = "alm";

		private const string		DEFAULT_MODULE_VERSION = "5.0.2";

		private const string		SEPARATING_CHAR_DOT = ".";
		private const string		SEPARATING_CHAR_COMMA = ",";
		private const string		SEPARATING_CHAR_SPACE = " ";
		private const string		SEPARATING_CHAR_BACKLASH = @"\";
		private const string		SEPARATING_CHAR_SHORTLINE = "-";
		private const string		SEPARATING_CHAR_SEMICOLON = ";";
		private const string		SEPARATING_CHAR_EQUALSIGN = "=";
		private const string		SEPARATING_CHAR_CRLF = "\r\n";

		private const string		CONFIGURE_FILE_PATH = @"\datacard\configure\";

		private const string		DEFAULT_CONFIGURE_FILE_NAME = "NMTSTATION.ini";
		private const string		DEFAULT_ALARM_CONF_FILE_NAME = "ALARM.ini";


		/******************************/
		/*           參數定義         */
		/******************************/

		private static string	FileBasePath = Directory.GetParent(Directory.GetCurrentDirectory()).FullName;
		/// <summary>
		/// FileBasePath is the parent of the working directory, so a working directory C:\app\bin
		/// gives C:\app\datacard\configure\ here.
		/// </summary>
		private static string	MyConfigFilePath = FileBasePath + CONFIGURE_FILE_PATH;
		/// <summary>
		/// New .alm files are written here first, then WriteAlarmFile copies each one to
		/// MyUploadFileDir and moves it to MyAlarmStoreFileDir.
		/// </summary>
		private static string	MyAlarmRecordDir = FileBasePath + @"\datacard\recording\alarm\";
		private static string	MyUploadFileDir = FileBasePath + @"\datacard\ftp\warehouse\0001\";
		private static string	MyAlarmStoreFileDir = FileBasePath + @"\datacard\storefile\alarm\";


		/******************************/
		/*         全域變數定義       */
		/******************************/

		private static Thread			MySendModuleStateThread;
		/// <summary>
		/// Each thread loops while its flag is true; CreateAllThreads sets the flags before
		/// starting and StopAllThreads clears them before aborting.
		/// </summary>
		private static bool				IsSMSThreadWorking = false;
		/// <summary>
		/// Queue of module state strings: the WorkPoint setter and WatchAlarmThread add to it,
		/// SendModuleStateThread drains it with Move.
		/// </summary>
		private static DataBuffer		MyModuleStateBuf;
		
		private static Thread			MyWatchAlarmThread;
		private static bool				IsWAThreadWorking = false;
		/// <summary>
		/// Created by WatchAlarmThread from NMT_CommServerIP, so it exists only after that thread
		/// has started.
		/// </summary>
		private static UdpClient		AlarmSock;
		private static IPEndPoint		AlarmAddr;


		/// <summary>
		/// One ring slot. HasData is the handoff flag: the receiver sets it after copying a
		/// datagram, and the parser clears it after handling the slot.
		/// </summary>
		private struct ConfirmBuffer
		{
			public bool					HasData;
			public byte[]				Data;
			public int					DataSize;
		}

		private static Thread			MyRecvAlarmConfirmThread;
		private static bool				IsRAThreadWorking = false;
		private static UdpClient		RecvConfirmSock;
		private static IPEndPoint		RecvConfirmAddr;

		private static Thread			MyParseConfirmDataThread;
		private static bool				IsPCThreadWorking = false;
		/// <summary>
		/// Fixed ring of confirmation datagrams; the receiver writes at PC_WriteIndex and the
		/// parser reads at PC_ProcIndex.
		/// </summary>
		private static ConfirmBuffer[]	PC_ConfirmData;
		private static int				PC_WriteIndex = 0;
		private static int				PC_ProcIndex = 0;

		
		private static AlarmCollection		MyAlarmCollection;
		private static IniFile				MyIniFile;

		/// <summary>
		/// Both values are filled by ReadConfigureInfo from the COMMON section; the station name is
		/// put in every alarm line and matched in confirmations.
		/// </summary>
		private static string				NMT_StationName = "";
		private static string				NMT_CommServerIP = "";

		private static string				NMT_ConfigureFile = "";
		/// <summary>
		/// Path of the alarm INI; its NOISE, DOOR and UPS sections each hold LASTALARMTIME while
		/// that alarm is open.
		/// </summary>
		private static string				NMT_AlarmConfigureFile = "";


		public enum AlarmModuleStatus
		{
			None = 0,
			Start = 1,
			Watch = 2,
			Off = 3
		};

		/// <summary>
		/// Set to Start by the constructor and raised to Watch by the watch thread unless it is
		/// Off; Off makes the watch thread stop sending alarm lines.
		/// </summary>
		private static AlarmModuleStatus	MyWorkPoint = AlarmModuleStatus.None;

		/// <summary>
		/// This class only sets it to true, on each pass of the watch loop; clearing it is left to
		/// callers through IsAlive.
		/// </summary>
		private static bool					MyIsAlive = false;
		private static bool					MyIsReport = true;

		/******************************/
		/*         建構子宣告         */
		/******************************/

		public Alarm( AlarmCollection NMTAlarmCol )
		{
			// All state is static, so constructing a second instance replaces the collection,
			// state queue and ring shared by running threads.
			MyAlarmCollection = NMTAlarmCol;
			MyModuleStateBuf = new DataBuffer( 5, 256 );

			// Slots are allocated once at MAX_BUFFER_SIZE bytes, so the receiver copies datagrams
			// without allocating; longer datagrams are dropped.
			PC_ConfirmData = new ConfirmBuffer[MAX_ALARM_CONFIRM_BUFFER_NUM];
			for ( int j = 0; j < PC_ConfirmData.Length; j++ )
			{
				PC_ConfirmData[j].Data = new byte[MAX_BUFFER_SIZE];
				PC_ConfirmData[j].DataSize = 0;
				PC_ConfirmData[j].HasData = false;
			}

			MyIniFile = new IniFile();

			MyWorkPoint = AlarmModuleStatus.Start;
			// Queued first so the first state sent is ALARM=START.
			MyModuleStateBuf.Add( GetModuleStateName( MyWorkPoint ) );

			CreateDirectory();
			// If NMTSTATION.ini is missing, a key can't be read or the server IP is blank, the
			// constructor returns and no threads are started.
			if ( !ReadConfigureInfo() )
				return;
			ReadAlarmConfigureInfo();

			// Threads start last because WatchAlarmThread parses NMT_CommServerIP and uses the
			// restored alarm states.
			CreateAllThreads();
		}

		public void Dispose()
		{
			StopAllThreads();
		}


		/******************************/
		/*        建構子參數宣告      */
		/******************************/

		/*---------------------------------*/
		/*            回報模組狀態         */
		/*---------------------------------*/

		public AlarmModuleStatus WorkPoint
		{
			get
			{
				return MyWorkPoint;
			}
			set
			{
				// Only a real change queues a message; the ten-second resend in
				// SendModuleStateThread covers repeats.
				if ( MyWorkPoint != value )
					MyModuleStateBuf.Add( GetModuleStateName( value ) );

				MyWorkPoint = value;
			}
		}

		/*---------------------------------*/
		/*            是否在工作中         */
		/*---------------------------------*/

		public bool IsAlive
		{
			get
			{
				return MyIsAlive;
			}
			set
			{
				MyIsAlive = value;
			}
		}

		/*---------------------------------*/
		/*            是否要回報           */
		/*---------------------------------*/

		public bool IsReport
		{
			get
			{
				return MyIsReport;
			}
			set
			{
				MyIsReport = value;
			}
		}

		/*---------------------------------*/
		/*            版本號碼             */
		/*---------------------------------*/

		public string Version
		{
			get
			{
				return DEFAULT_MODULE_VERSION;
			}
		}

		/******************************/
		/*         內部函數宣告       */
		/******************************/

		/*---------------------------------*/
		/*  傳送目前模組狀態函數執行緒物件 */
		/*---------------------------------*/

		private static void SendModuleStateThread()
		{
			UdpClient		MsgSock = new UdpClient();
			DataUnit		SendData = null;
			DateTime		LastTime = DateTime.Now;
			DateTime		CurrentTime = DateTime.Now;
			TimeSpan		DiffTime;

			while ( IsSMSThreadWorking )
			{
				CurrentTime = DateTime.Now;
				// Drains every queued state each pass, until Move returns null.
				while ( true )
				{
					SendData = MyModuleStateBuf.Move();
					if ( SendData == null )
						break;
				
					try
					{
						// Each message goes to two local ports in separate try blocks, so a
						// failure on the first doesn't stop the second.
						MsgSock.Send( SendData.Data, SendData.DataSize, "127.0.0.1", 28021 );
					}
					catch ( System.Exception MyError )
					{
						string d1 = MyError.Message;
					}

					try
					{
						MsgSock.Send( SendData.Data, SendData.DataSize, "127.0.0.1", 28042 );
					}
					catch ( System.Exception MyError )
					{
						string d1 = MyError.Message;
					}
				
					SendData.Dispose();
				}

				// Requeues the current state about every ten seconds. Convert.ToInt32 rounds, so a
				// gap of 9.6 s counts as 10 and triggers the resend.
				DiffTime = CurrentTime - LastTime;
				if ( Convert.ToInt32( DiffTime.TotalSeconds ) >= 10 )
				{
					MyModuleStateBuf.Add( GetModuleStateName( MyWorkPoint ) );
					LastTime = CurrentTime;
				}
				else if ( Convert.ToInt32( DiffTime.TotalSeconds ) < 0 )
				{
					LastTime = CurrentTime;
				}

				// The one-second sleep sets how often the queue is drained and how finely the
				// ten-second interval is measured.
				Thread.Sleep( 1000 );
			}
		}


		/*---------------------------------*/
		/*         監視警報函數執行緒物件  */
		/*---------------------------------*/

		private static void WatchAlarmThread()
		{
			AlarmSock = new UdpClient();
			// IPAddress.Parse throws on an unparsable address; this sits outside the loop's try,
			// so such input ends the thread.
			AlarmAddr = new IPEndPoint( IPAddress.Parse( NMT_CommServerIP ), ALARM_SEND_PORT );

			string			StartTimeStr;
			string			EndTimeStr;
			string			ReportMessage;
			
			while ( IsWAThreadWorking )
			{
				try
				{
					MyIsAlive = true;

					// Promotes the module to Watch unless it is Off, and queues the name only on a
					// change, so the first pass reports WATCH after START.
					AlarmModuleStatus TempWorkPoint = MyWorkPoint;
					if ( MyWorkPoint != AlarmModuleStatus.Off )
						MyWorkPoint = AlarmModuleStatus.Watch;

					if ( TempWorkPoint != MyWorkPoint )
					{
						MyModuleStateBuf.Add( GetModuleStateName( MyWorkPoint ) );
					}
			
					// On resends START every second until a CONFIRMSTART moves the alarm to
					// WaitTransmit. The line has six comma fields: content, station, start time,
					// START, an empty end time, and an empty last field holding CRLF.
					switch ( MyAlarmCollection.Noise.WorkPoint )
					{
						case AlarmInfo.AlarmStatus.On:
							if ( MyWorkPoint != AlarmModuleStatus.Off )
							{
								StartTimeStr = MyAlarmCollection.Noise.StartTime.ToString( "yyyyMMdd HH:mm:ss" );
								EndTimeStr = "";
								ReportMessage = MyAlarmCollection.Noise.Content + "," + NMT_StationName + "," +
												StartTimeStr + ",START," + EndTimeStr + ",\r\n";

								SendMessage( AlarmSock, AlarmAddr, ReportMessage, ReportMessage.Length );
							}

							// Keeping the start time in the INI lets ReadAlarmConfigureInfo
							// restore an open alarm after a restart.
							MyIniFile.WriteProfileString( NMT_AlarmConfigureFile, "NOISE", "LASTALARMTIME", 
								MyAlarmCollection.Noise.StartTime.ToString( "yyyy-MM-dd HH:mm:ss" ) );

							break;

						// Off sends CLOSE once and waits in WaitCloseConfirm, which this switch
						// doesn't handle, so CLOSE is not repeated. With the module Off the alarm
						// goes straight to None without sending.
						case AlarmInfo.AlarmStatus.Off:
							if ( MyWorkPoint != AlarmModuleStatus.Off )
							{
								StartTimeStr = MyAlarmCollection.Noise.StartTime.ToString( "yyyyMMdd HH:mm:ss" );
								EndTimeStr = MyAlarmCollection.Noise.CloseTime.ToString( "yyyyMMdd HH:mm:ss" );
								ReportMessage = MyAlarmCollection.Noise.Content + "," + NMT_StationName + "," +
												StartTimeStr + ",CLOSE," + EndTimeStr + ",\r\n";

								SendMessage( AlarmSock, AlarmAddr, ReportMessage, ReportMessage.Length );

								MyAlarmCollection.Noise.WorkPoint = AlarmInfo.AlarmStatus.WaitCloseConfirm;
							}
							else
							{
								MyAlarmCollection.Noise.WorkPoint = AlarmInfo.AlarmStatus.None;
							}

							// The number 1 becomes the two-digit suffix 01 in the .alm file name;
							// door uses 2 and UPS 3. Clearing LASTALARMTIME keeps a restart from
							// restoring a closed alarm.
							WriteAlarmFile( MyAlarmCollection.Noise, 1 );
							MyIniFile.WriteProfileString( NMT_AlarmConfigureFile, "NOISE", "LASTALARMTIME", "" );
		
							break;
					}


					// Same On/Off handling as noise, using the DOOR INI section and file suffix
					// 02.
					switch ( MyAlarmCollection.Door.WorkPoint )
					{
						case AlarmInfo.AlarmStatus.On:
							if ( MyWorkPoint != AlarmModuleStatus.Off )
							{
								StartTimeStr = MyAlarmCollection.Door.StartTime.ToString( "yyyyMMdd HH:mm:ss" );
								EndTimeStr = "";
								ReportMessage = MyAlarmCollection.Door.Content + "," + NMT_StationName + "," +
												StartTimeStr + ",START," + EndTimeStr + ",\r\n";

								SendMessage( AlarmSock, AlarmAddr, ReportMessage, ReportMessage.Length );
							}

							MyIniFile.WriteProfileString( NMT_AlarmConfigureFile, "DOOR", "LASTALARMTIME",
								MyAlarmCollection.Door.StartTime.ToString( "yyyy-MM-dd HH:mm:ss" ) );
		
							break;

						case AlarmInfo.AlarmStatus.Off:
							if ( MyWorkPoint != AlarmModuleStatus.Off )
							{
								StartTimeStr = MyAlarmCollection.Door.StartTime.ToString( "yyyyMMdd HH:mm:ss" );
								EndTimeStr = MyAlarmCollection.Door.CloseTime.ToString( "yyyyMMdd HH:mm:ss" );
								ReportMessage = MyAlarmCollection.Door.Content + "," + NMT_StationName + "," +
												StartTimeStr + ",CLOSE," + EndTimeStr + ",\r\n";

								SendMessage( AlarmSock, AlarmAddr, ReportMessage, ReportMessage.Length );

								MyAlarmCollection.Door.WorkPoint = AlarmInfo.AlarmStatus.WaitCloseConfirm;
							}
							else
							{
								MyAlarmCollection.Door.WorkPoint = AlarmInfo.AlarmStatus.None;
							}

							WriteAlarmFile( MyAlarmCollection.Door, 2 );
							MyIniFile.WriteProfileString( NMT_AlarmConfigureFile, "DOOR", "LASTALARMTIME", "" );

							break;
					}


					// Same On/Off handling as noise, using the UPS INI section and file suffix 03.
					switch ( MyAlarmCollection.UPS.WorkPoint )
					{
						case AlarmInfo.AlarmStatus.On:
							if ( MyWorkPoint != AlarmModuleStatus.Off )
							{
								StartTimeStr = MyAlarmCollection.UPS.StartTime.ToString( "yyyyMMdd HH:mm:ss" );
								EndTimeStr = "";
								ReportMessage = MyAlarmCollection.UPS.Content + "," + NMT_StationName + "," +
												StartTimeStr + ",START," + EndTimeStr + ",\r\n";

								SendMessage( AlarmSock, AlarmAddr, ReportMessage, ReportMessage.Length );
							}

							MyIniFile.WriteProfileString( NMT_AlarmConfigureFile, "UPS", "LASTALARMTIME",
								MyAlarmCollection.UPS.StartTime.ToString( "yyyy-MM-dd HH:mm:ss" ) );

							break;

						case AlarmInfo.AlarmStatus.Off:
							if ( MyWorkPoint != AlarmModuleStatus.Off )
							{
								StartTimeStr = MyAlarmCollection.UPS.StartTime.ToString( "yyyyMMdd HH:mm:ss" );
								EndTimeStr = MyAlarmCollection.UPS.CloseTime.ToString( "yyyyMMdd HH:mm:ss" );
								ReportMessage = MyAlarmCollection.UPS.Content + "," + NMT_StationName + "," +
												StartTimeStr + ",CLOSE," + EndTimeStr + ",\r\n";

								SendMessage( AlarmSock, AlarmAddr, ReportMessage, ReportMessage.Length );

								MyAlarmCollection.UPS.WorkPoint = AlarmInfo.AlarmStatus.WaitCloseConfirm;
							}
							else
							{
								MyAlarmCollection.UPS.WorkPoint = AlarmInfo.AlarmStatus.None;
							}

							WriteAlarmFile( MyAlarmCollection.UPS, 3 );
							MyIniFile.WriteProfileString( NMT_AlarmConfigureFile, "UPS", "LASTALARMTIME", "" );
		
							break;
					}
				}
				catch ( System.Exception MyError )
				{
					string e1 = MyError.Message;
				}

				Thread.Sleep( 1000 );
			}
		}


		/*---------------------------------*/
		/*          接收監視函數執行緒物件 */
		/*---------------------------------*/

		private static void RecvAlarmConfirmThread()
		{
			// Binds the confirmation port on all local interfaces; Receive blocks until a datagram
			// arrives, so clearing the flag alone doesn't end this loop.
			RecvConfirmSock = new UdpClient( ALARM_RECV_CONFIRM_PORT );
			RecvConfirmAddr = new IPEndPoint( IPAddress.Any, ALARM_RECV_CONFIRM_PORT );
			
			byte[]		RecvData;
			
			while ( IsRAThreadWorking )
			{
				try
				{
					RecvData = RecvConfirmSock.Receive( ref RecvConfirmAddr );
					if ( RecvData.Length > 0 )
					{
						// A datagram is dropped if the slot at the write index still holds
						// unhandled data or the datagram is larger than the slot. In either case
						// the index does not advance.
						if ( !PC_ConfirmData[PC_WriteIndex].HasData &&
							( RecvData.Length <= PC_ConfirmData[PC_WriteIndex].Data.Length ) )
						{
							Array.Copy( RecvData, PC_ConfirmData[PC_WriteIndex].Data, RecvData.Length );
							PC_ConfirmData[PC_WriteIndex].DataSize = RecvData.Length;
							PC_ConfirmData[PC_WriteIndex].HasData = true;

							// Example: after filling slot 19 the index becomes 20, equals the slot
							// count, and wraps to 0.
							PC_WriteIndex++;
							if ( PC_WriteIndex == MAX_ALARM_CONFIRM_BUFFER_NUM )
								PC_WriteIndex = 0;
						}
					}
				}
				catch ( System.Exception MyError )
				{
					string d1 = MyError.Message;
				}
			}
		}

		/*---------------------------------*/
		/*     處理確認封包資料函數執行緒  */
		/*---------------------------------*/

		private static void ParseConfirmDataThread()
		{
			string		MessageStr = "";
			int			i = 0;
			string[]	StrArrary;
			string		Cmd;

			while ( IsPCThreadWorking )
			{
				try
				{
					// Handles consecutive filled slots from PC_ProcIndex and stops at the first
					// empty one, keeping the order in which they arrived.
					while ( PC_ConfirmData[PC_ProcIndex].HasData )
					{
						MessageStr = "";
						for ( i = 0; i < PC_ConfirmData[PC_ProcIndex].DataSize; i++ )
						{
							// Each byte is turned into one char, so the text is read one byte per
							// character.
							MessageStr += Convert.ToString( (Char)PC_ConfirmData[PC_ProcIndex].Data[i] );
						}
						StrArrary = MessageStr.Split( new Char[] { ',' } );

						// Exactly six comma fields are needed, as in the outgoing lines: command,
						// station, start time, confirmation word, and two more fields.
						if ( StrArrary.Length == 6 )
						{
							Cmd = StrArrary[0];
				
							// Each command name selects one alarm: NOISEMEASURESTOP the noise
							// alarm, NMTDOOROPENED the door and NMT220VPOWEROFF the UPS.
							if ( Cmd == "NOISEMEASURESTOP" )
							{
								// Station and start time must both match the current alarm, so a
								// confirmation for an older alarm changes nothing.
								if ( ( NMT_StationName == StrArrary[1] ) &&
									( MyAlarmCollection.Noise.StartTime.ToString( "yyyyMMdd HH:mm:ss" ) == StrArrary[2] ) )
								{
									switch ( MyAlarmCollection.Noise.WorkPoint )
									{
										case AlarmInfo.AlarmStatus.On:
											// CONFIRMSTART is honoured only while the alarm is On;
											// WaitTransmit stops the watch thread resending START.
											if ( StrArrary[3] == "CONFIRMSTART" )
											{
												MyAlarmCollection.Noise.WorkPoint = AlarmInfo.AlarmStatus.WaitTransmit;
											}
											break;
				
										// CONFIRMCLOSE is honoured only in WaitCloseConfirm and
										// ends the alarm at None; any other pairing of state and
										// word is ignored.
										case AlarmInfo.AlarmStatus.WaitCloseConfirm:
											if ( StrArrary[3] == "CONFIRMCLOSE" )
											{
												MyAlarmCollection.Noise.WorkPoint = AlarmInfo.AlarmStatus.None;
											}
											break;
									}
								}
							}
							else if ( Cmd == "NMTDOOROPENED" )
							{
								if ( ( NMT_StationName == StrArrary[1] ) &&
									( MyAlarmCollection.Door.StartTime.ToString( "yyyyMMdd HH:mm:ss" ) == StrArrary[2] ) )
								{
									switch ( MyAlarmCollection.Door.WorkPoint )
									{
										case AlarmInfo.AlarmStatus.On:
											if ( StrArrary[3] == "CONFIRMSTART" )
											{
												MyAlarmCollection.Door.WorkPoint = AlarmInfo.AlarmStatus.WaitTransmit;
											}
											break;
				
										case AlarmInfo.AlarmStatus.WaitCloseConfirm:
											if ( StrArrary[3] == "CONFIRMCLOSE" )
											{
												MyAlarmCollection.Door.WorkPoint = AlarmInfo.AlarmStatus.None;
											}
											break;
									}
								}
							}
							else if ( Cmd == "NMT220VPOWEROFF" )
							{
								if ( ( NMT_StationName == StrArrary[1] ) &&
									( MyAlarmCollection.UPS.StartTime.ToString( "yyyyMMdd HH:mm:ss" ) == StrArrary[2] ) )
								{
									switch ( MyAlarmCollection.UPS.WorkPoint )
									{
										case AlarmInfo.AlarmStatus.On:
											if ( StrArrary[3] == "CONFIRMSTART" )
											{
												MyAlarmCollection.UPS.WorkPoint = AlarmInfo.AlarmStatus.WaitTransmit;
											}
											break;
				
										case AlarmInfo.AlarmStatus.WaitCloseConfirm:
											if ( StrArrary[3] == "CONFIRMCLOSE" )
											{
												MyAlarmCollection.UPS.WorkPoint = AlarmInfo.AlarmStatus.None;
											}
											break;
									}
								}
							}
						}

						// The slot is cleared whether or not the message matched, so a malformed
						// datagram does not stall the ring.
						Array.Clear( PC_ConfirmData[PC_ProcIndex].Data, 0, PC_ConfirmData[PC_ProcIndex].DataSize );
						PC_ConfirmData[PC_ProcIndex].DataSize = 0;
						PC_ConfirmData[PC_ProcIndex].HasData = false;

						PC_ProcIndex++;
						if ( PC_ProcIndex == MAX_ALARM_CONFIRM_BUFFER_NUM )
							PC_ProcIndex = 0;
					}
				}
				catch ( System.Exception MyError )
				{
					string d1 = MyError.Message;
				}
				
				Thread.Sleep( 1000 );
			}
		}


		/*---------------------------------*/
		/*            讀系統設定檔         */
		/*---------------------------------*/

		private bool ReadConfigureInfo()
		{
			try
			{
				// Ensures the configure folder exists even when the file in it is missing.
				if ( !Directory.Exists( MyConfigFilePath ) )
				{
					Directory.CreateDirectory( MyConfigFilePath );
				}
				NMT_ConfigureFile = MyConfigFilePath + DEFAULT_CONFIGURE_FILE_NAME;

				if ( !File.Exists( NMT_ConfigureFile ) )
					return false;

				// A false result from ReadProfileString for either key makes the whole read fail.
				if ( !MyIniFile.ReadProfileString( NMT_ConfigureFile, "COMMON", "NMTNAME", ref NMT_StationName ) )
					return false;

				if ( !MyIniFile.ReadProfileString( NMT_ConfigureFile, "COMMON", "COMMSEVERIP", ref NMT_CommServerIP ) )
					return false;

				// A blank or whitespace-only server IP counts as missing.
				if ( NMT_CommServerIP.Trim() == "" )
					return false;

				return true;
			}
			catch ( System.Exception MyError )
			{
				string d1 = MyError.Message;
				return false;
			}
		}

		/*---------------------------------*/
		/*            讀系統設定檔         */
		/*---------------------------------*/

		private bool ReadAlarmConfigureInfo()
		{
			try
			{
				string		AlarmTime = "";

				NMT_AlarmConfigureFile = MyConfigFilePath + DEFAULT_ALARM_CONF_FILE_NAME;

				// The read's result is not checked; AlarmTime is reset to "" before each read, so
				// a missing key leaves the alarm untouched.
				MyIniFile.ReadProfileString( NMT_AlarmConfigureFile, "NOISE", "LASTALARMTIME", ref AlarmTime );
				if ( AlarmTime.Trim() != "" )
				{
					// The stored yyyy-MM-dd HH:mm:ss value is parsed back into the start time. A
					// value that fails to parse throws, returns false and skips the later
					// sections. A restored alarm goes to WaitTransmit, which the watch thread
					// doesn't act on, so it sends nothing for it.
					MyAlarmCollection.Noise.StartTime = Convert.ToDateTime( AlarmTime );
					MyAlarmCollection.Noise.WorkPoint = AlarmInfo.AlarmStatus.WaitTransmit;
				}

				AlarmTime = "";
				MyIniFile.ReadProfileString( NMT_AlarmConfigureFile, "DOOR", "LASTALARMTIME", ref AlarmTime );
				if ( AlarmTime.Trim() != "" )
				{
					MyAlarmCollection.Door.StartTime = Convert.ToDateTime( AlarmTime );
					MyAlarmCollection.Door.WorkPoint = AlarmInfo.AlarmStatus.WaitTransmit;
				}

				AlarmTime = "";
				MyIniFile.ReadProfileString( NMT_AlarmConfigureFile, "UPS", "LASTALARMTIME", ref AlarmTime );
				if ( AlarmTime.Trim() != "" )
				{
					MyAlarmCollection.UPS.StartTime = Convert.ToDateTime( AlarmTime );
					MyAlarmCollection.UPS.WorkPoint = AlarmInfo.AlarmStatus.WaitTransmit;
				}
			}
			catch ( System.Exception MyError )
			{
				string d1 = MyError.Message;
				return false;
			}

			return true;
		}

		/*---------------------------------*/
		/*     建立封包接收執行緒函數      */
		/*---------------------------------*/

		private void CreateAllThreads()
		{
			try
			{
				// Each flag is set before its thread starts, so the thread's first loop check sees
				// true. An exception stops the remaining threads from being started.
				IsSMSThreadWorking = true;
				MySendModuleStateThread = new Thread( new ThreadStart( SendModuleStateThread ) );
				MySendModuleStateThread.Start();

				IsRAThreadWorking = true;
				MyRecvAlarmConfirmThread = new Thread( new ThreadStart( RecvAlarmConfirmThread ) );
				MyRecvAlarmConfirmThread.Start();

				IsWAThreadWorking = true;
				MyWatchAlarmThread = new Thread( new ThreadStart( WatchAlarmThread ) );
				MyWatchAlarmThread.Start();

				IsPCThreadWorking = true;
				MyParseConfirmDataThread = new Thread( new ThreadStart( ParseConfirmDataThread ) );
				MyParseConfirmDataThread.Start();
			}
			catch ( System.Exception MyError )
			{
				string d1 = MyError.Message;
			}
		}

		/*---------------------------------*/
		/*     結束函數執行緒函數          */
		/*---------------------------------*/

		private void StopAllThreads()
		{
			try
			{
				// Each flag is cleared and the thread aborted; the abort is what ends the receiver
				// while it is blocked in Receive.
				if ( MySendModuleStateThread != null )
				{
					IsSMSThreadWorking = false;
					MySendModuleStateThread.Abort();
				}

				if ( MyRecvAlarmConfirmThread != null )
				{
					IsRAThreadWorking = false;
					MyRecvAlarmConfirmThread.Abort();
				}

				if ( MyWatchAlarmThread != null )
				{
					IsWAThreadWorking = false;
					MyWatchAlarmThread.Abort();
				}

				if ( MyParseConfirmDataThread != null )
				{
					IsPCThreadWorking = false;
					MyParseConfirmDataThread.Abort();
				}
			}
			catch ( System.Exception MyError )
			{
				string d1 = MyError.Message;
			}
		}

		/*--------------------------------*/
		/* 	       發送建立封包函數       */
		/*--------------------------------*/

		private static void SendMessage( UdpClient Sock, IPEndPoint SockAddr, string Msg, int MsgSize )
		{
			try
			{
				// ASCII encoding turns any non-ASCII character into '?'. Connect sets the default
				// remote endpoint, so the Send without an address uses it; send errors are
				// swallowed.
				byte[]		SendBuf = Encoding.ASCII.GetBytes( Msg );
				Sock.Connect( SockAddr );
				Sock.Send( SendBuf, SendBuf.Length );
			}
			catch ( System.Exception MyError )
			{
				string d1 = MyError.Message;
			}
		}

		/*---------------------------------*/
		/*           回報函數    	       */
		/*---------------------------------*/

		private static bool WriteAlarmFile( AlarmInfo MyAlarmUnit, int SN )
		{
			string			DestFile = "";
			string			AlarmFile = "";
			string			CopyFile = "";
			FileStream		Alarm;
			Byte[]			Temp;
			int				i = 0;
			
			try
			{
				if ( !Directory.Exists( MyAlarmRecordDir ) )
				{
					Directory.CreateDirectory( MyAlarmRecordDir );
				}

				// The name is the start time as yyyyMMddHHmmss plus the two-digit number, e.g.
				// number 3 gives a name ending in 03.alm.
				AlarmFile = MyAlarmRecordDir + MyAlarmUnit.StartTime.ToString( "yyyyMMddHHmmss" ) + SN.ToString( "D2" ) + ".alm";
				// CreateNew throws if that file already exists, for example the same alarm closed
				// twice within one second. The catch then returns false and the copy and move
				// below are skipped.
				Alarm = new FileStream( AlarmFile, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete );
				
				// The record has no separators: station name, 17-character start time,
				// 17-character close time, then content padded to 50 characters.
				Temp = Encoding.ASCII.GetBytes( NMT_StationName );
				Alarm.Write( Temp, 0, Temp.Length );

				Temp = Encoding.ASCII.GetBytes( MyAlarmUnit.StartTime.ToString( "yyyyMMdd HH:mm:ss" ) );
				Alarm.Write( Temp, 0, Temp.Length );

				Temp = Encoding.ASCII.GetBytes( MyAlarmUnit.CloseTime.ToString( "yyyyMMdd HH:mm:ss" ) );
				Alarm.Write( Temp, 0, Temp.Length );

				Temp = Encoding.ASCII.GetBytes( MyAlarmUnit.Content.PadRight( NMT_ALARM_TYPE_SIZE, ' ') );
				Alarm.Write( Temp, 0, Temp.Length );

				Alarm.Close();
				Alarm.Dispose();

				// Every file in the record folder is handled, not only the new one, so files left
				// by an earlier failed pass go out too. Each is copied to the upload folder,
				// replacing any copy already there, then moved to the store folder.
				string[] AlarmFiles = Directory.GetFiles( MyAlarmRecordDir );
				if ( AlarmFiles.Length != 0 )
				{
					for ( i = 0; i < AlarmFiles.Length; i++ )
					{
						CopyFile = MyUploadFileDir + Path.GetFileName( AlarmFiles[i] );
						if ( File.Exists( CopyFile ) )
							File.Delete( CopyFile );
						File.Copy( AlarmFiles[i], CopyFile );

						DestFile = MyAlarmStoreFileDir + Path.GetFileName( AlarmFiles[i] );
						// If the store folder already has that name, File.Move throws and the
						// method returns false; that file and later ones stay in the record folder
						// for a later call.
						File.Move( AlarmFiles[i], DestFile );
					}
				}

				return true;
			}
			catch ( System.Exception MyError )
			{
				string d1 = MyError.Message;
				return false;
			}
		}

		/*---------------------------------*/
		/*          建立收音檔目錄         */
		/*---------------------------------*/

		private static void CreateDirectory()
		{
			// Creates the upload, record and store folders; the constructor calls it before
			// reading the configuration.
			if ( !Directory.Exists( MyUploadFileDir ) )
			{
				Directory.CreateDirectory( MyUploadFileDir );
			}

			if ( !Directory.Exists( MyAlarmRecordDir ) )
			{
				Directory.CreateDirectory( MyAlarmRecordDir );
			}

			if ( !Directory.Exists( MyAlarmStoreFileDir ) )
			{
				Directory.CreateDirectory( MyAlarmStoreFileDir );
			}
		}

		/*---------------------------------*/
		/*       取得模組目前狀態名稱      */
		/*---------------------------------*/

		private static string GetModuleStateName(AlarmModuleStatus ModuleState)
		{
			// Maps each status to the ALARM=... text that is queued and sent; a value outside the
			// enum gives an empty string.
			string		ModuleStateStr = "";
			
			switch ( ModuleState )
			{
				case AlarmModuleStatus.None : 
					ModuleStateStr = "ALARM=NONE";
					break;

				case AlarmModuleStatus.Start : 
					ModuleStateStr = "ALARM=START";
					break;

				case AlarmModuleStatus.Watch : 
					ModuleStateStr = "ALARM=WATCH";
					break;

				case AlarmModuleStatus.Off : 
					ModuleStateStr = "ALARM=OFF";
					break;
			}

			return ModuleStateStr;
		}
	}
}
