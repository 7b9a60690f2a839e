/*
 * Holds one AlarmInfo for each of noise, door and UPS. Each is built once with its fixed content
 * string and handed out through a read-only property, so every caller reads and changes the same
 * three objects.
 */
namespace BRILERIA
{
	public class AlarmCollection
	{

		/******************************/
		/*           常數定義         */
		/******************************/

		private const string		NOISE_ALARM_CONTENT = "NOISEMEASURESTOP";
		private const string		DOOR_ALARM_CONTENT = "NMTDOOROPENED";
		private const string		UPS_ALARM_CONTENT = "NMT220VPOWEROFF";


		/******************************/
		/*         全域變數定義       */
		/******************************/

		private AlarmInfo		MyNoise = new AlarmInfo( NOISE_ALARM_CONTENT );
		private AlarmInfo		MyDoor = new AlarmInfo( DOOR_ALARM_CONTENT );
		private AlarmInfo		MyUPS = new AlarmInfo( UPS_ALARM_CONTENT );


		/******************************/
		/*        建構子參數宣告      */
		/******************************/

		/*---------------------------------*/
		/*            噪音警報             */
		/*---------------------------------*/

		public AlarmInfo Noise
		{
			get
			{
				// Returns the field itself, since AlarmInfo is a class, so a WorkPoint or time set
				// through it is seen by every other holder of this collection.
				return MyNoise;
			}
		}

		/*---------------------------------*/
		/*            門禁警報             */
		/*---------------------------------*/

		public AlarmInfo Door
		{
			get
			{
				return MyDoor;
			}
		}

		/*---------------------------------*/
		/*            市電斷電警報         */
		/*---------------------------------*/

		public AlarmInfo UPS
		{
			get
			{
				return MyUPS;
			}
		}
	}
}
