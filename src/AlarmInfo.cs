/*
 * Carries the state of one alarm: a status, a start and close time, and a content text fixed by
 * the constructor. Every property but Content is a plain read-write field with no checks, so a
 * caller may set WorkPoint to any value in any order. The tests set StartTime or CloseTime before
 * changing WorkPoint, so the new status never appears without its time.
 */
using System;

namespace BRILERIA
{
	public class AlarmInfo
	{

		/******************************/
		/*         全域變數定義       */
		/******************************/

		public enum AlarmStatus
		{
			None = 0,
			On = 1,
			Off = 2,
			WaitTransmit = 3,
			WaitCloseConfirm = 4
		};

		/// <summary>
		/// WorkPoint begins at None, and both times hold default(DateTime) until something sets
		/// them.
		/// </summary>
		private AlarmStatus		MyWorkPoint = AlarmStatus.None;
		private DateTime		MyStartTime;
		private DateTime		MyCloseTime;
		private string			MyContent = "";

		/******************************/
		/*         建構子宣告         */
		/******************************/

		public AlarmInfo( string AlarmContent )
		{
			MyContent = AlarmContent;
		}


		/******************************/
		/*        建構子參數宣告      */
		/******************************/

		/*---------------------------------*/
		/*            警報狀態             */
		/*---------------------------------*/

		public AlarmStatus WorkPoint
		{
			get
			{
				return MyWorkPoint;
			}
			set
			{
				MyWorkPoint = value;
			}
		}

		/*---------------------------------*/
		/*            警報開始時間         */
		/*---------------------------------*/

		public DateTime StartTime
		{
			get
			{
				return MyStartTime;
			}
			set
			{
				MyStartTime = value;
			}
		}

		/*---------------------------------*/
		/*            警報結束時間         */
		/*---------------------------------*/

		public DateTime CloseTime
		{
			get
			{
				return MyCloseTime;
			}
			set
			{
				MyCloseTime = value;
			}
		}

		/*---------------------------------*/
		/*            警報內容             */
		/*---------------------------------*/

		public string Content
		{
			get
			{
				return MyContent;
			}
		}
	}
}
