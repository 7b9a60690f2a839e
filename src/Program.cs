/*
 * Runs the stdin sensor loop on alarms shared with Alarm, then disposes Alarm.
 */
using System;

namespace BRILERIA
{
	public class Program
	{
		public static void Main( string[] args )
		{
			AlarmCollection		NMTAlarmCol = new AlarmCollection();
			Alarm				NMTAlarm = new Alarm( NMTAlarmCol );

			Sensors.Run( NMTAlarmCol, Console.In );

			NMTAlarm.Dispose();
		}
	}
}
