/*
 * 測站感測器的替身 (stand-in): 噪音計, 門禁開關, 220V 市電接點是硬體, 此處不重建.
 * 由標準輸入讀入 "NOISE ON", "DOOR OFF", "UPS ON" 等行, 直到輸入結束:
 * ON 設定該警報的 StartTime 為現在, 再設 WorkPoint 為 On;
 * OFF 設定 CloseTime 為現在, 再設 WorkPoint 為 Off; 其他行不理會.
 */
using System;
using System.IO;

namespace BRILERIA
{
	public class Sensors
	{

		/******************************/
		/*         外部函數宣告       */
		/******************************/

		/*---------------------------------*/
		/*     讀取感測器狀態直到輸入結束  */
		/*---------------------------------*/

		public static void Run( AlarmCollection NMTAlarmCol, TextReader Input )
		{
			string			Line;
			string[]		Words;
			AlarmInfo		MyAlarmUnit;

			while ( ( Line = Input.ReadLine() ) != null )
			{
				Words = Line.Split( new Char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries );
				if ( Words.Length != 2 )
					continue;

				switch ( Words[0] )
				{
					case "NOISE":
						MyAlarmUnit = NMTAlarmCol.Noise;
						break;

					case "DOOR":
						MyAlarmUnit = NMTAlarmCol.Door;
						break;

					case "UPS":
						MyAlarmUnit = NMTAlarmCol.UPS;
						break;

					default:
						continue;
				}

				if ( Words[1] == "ON" )
				{
					MyAlarmUnit.StartTime = DateTime.Now;
					MyAlarmUnit.WorkPoint = AlarmInfo.AlarmStatus.On;
				}
				else if ( Words[1] == "OFF" )
				{
					MyAlarmUnit.CloseTime = DateTime.Now;
					MyAlarmUnit.WorkPoint = AlarmInfo.AlarmStatus.Off;
				}
			}
		}
	}
}
