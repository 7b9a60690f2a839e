/*
 * 中央通訊伺服器的替身 (stand-in): 真正的伺服器此處無法取得.
 * 在參數所給的位址綁定 UDP 7227, 印出收到的每一筆警報回報,
 * 並以相同欄位回覆確認 (START 改為 CONFIRMSTART, CLOSE 改為 CONFIRMCLOSE),
 * 送回發送端位址的 7227 埠.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace BRILERIA
{
	public class CommServer
	{

		/******************************/
		/*           常數定義         */
		/******************************/

		private const int			ALARM_PORT = 7227;

		public static void Main( string[] args )
		{
			UdpClient		ServerSock = new UdpClient( new IPEndPoint( IPAddress.Parse( args[0] ), ALARM_PORT ) );
			IPEndPoint		ClientAddr = new IPEndPoint( IPAddress.Any, 0 );
			string			Report;
			string[]		Fields;
			byte[]			RecvData;
			byte[]			ConfirmData;

			while ( true )
			{
				RecvData = ServerSock.Receive( ref ClientAddr );
				Report = Encoding.ASCII.GetString( RecvData );
				Console.WriteLine( Report.TrimEnd() );

				Fields = Report.Split( new Char[] { ',' } );
				if ( Fields.Length < 4 )
					continue;

				if ( Fields[3] == "START" )
					Fields[3] = "CONFIRMSTART";
				else if ( Fields[3] == "CLOSE" )
					Fields[3] = "CONFIRMCLOSE";
				else
					continue;

				ConfirmData = Encoding.ASCII.GetBytes( String.Join( ",", Fields ) );
				ServerSock.Send( ConfirmData, ConfirmData.Length, new IPEndPoint( ClientAddr.Address, ALARM_PORT ) );
			}
		}
	}
}
