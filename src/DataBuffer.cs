/*
 * A fixed ring of preallocated byte slots, filled by Add and emptied by Move under one shared
 * lock. Add writes at MyWriteIndex and Move reads at MyProcIndex; each index moves up by one and
 * wraps to zero. The HasData flag of a slot tells whether it holds unread data, so writing never
 * overruns unread slots and reading never passes writing.
 */
using System;
using System.Text;

namespace BRILERIA
{
	public class DataBuffer
	{

		/******************************/
		/*         全域變數定義       */
		/******************************/

		private struct BufferUnit
		{
			public bool					HasData;
			public byte[]				Data;
			public int					DataSize;
		}

		private BufferUnit[]		MyBuffer;
		private int					MyWriteIndex = 0;
		private int					MyProcIndex = 0;
		private object				MyLock = new object();

		/******************************/
		/*         建構子宣告         */
		/******************************/

		public DataBuffer( int BufferNum, int BufferSize )
		{
			MyBuffer = new BufferUnit[BufferNum];
			for ( int j = 0; j < MyBuffer.Length; j++ )
			{
				MyBuffer[j].Data = new byte[BufferSize];
				MyBuffer[j].DataSize = 0;
				MyBuffer[j].HasData = false;
			}
		}


		/******************************/
		/*         外部函數宣告       */
		/******************************/

		/*---------------------------------*/
		/*     加入資料, 緩衝區滿時丟棄    */
		/*---------------------------------*/

		public bool Add( string Msg )
		{
			// Encoding runs outside the lock; any character outside ASCII becomes '?'.
			byte[]		MsgData = Encoding.ASCII.GetBytes( Msg );

			lock ( MyLock )
			{
				// Drops the message rather than overwriting. This happens when the next slot is
				// still unread or the message is longer than a slot: with 2 slots of 16 bytes, a
				// third Add before any Move returns false.
				if ( MyBuffer[MyWriteIndex].HasData ||
					( MsgData.Length > MyBuffer[MyWriteIndex].Data.Length ) )
					return false;

				Array.Copy( MsgData, MyBuffer[MyWriteIndex].Data, MsgData.Length );
				MyBuffer[MyWriteIndex].DataSize = MsgData.Length;
				MyBuffer[MyWriteIndex].HasData = true;

				MyWriteIndex++;
				if ( MyWriteIndex == MyBuffer.Length )
					MyWriteIndex = 0;
			}

			return true;
		}

		/*---------------------------------*/
		/*     取出最舊的資料, 無資料回空  */
		/*---------------------------------*/

		public DataUnit Move()
		{
			DataUnit		OldestData;

			lock ( MyLock )
			{
				// Add fills slots in the same order Move reads them, so an empty slot here means
				// nothing is waiting.
				if ( !MyBuffer[MyProcIndex].HasData )
					return null;

				// DataUnit copies the bytes out, so the slot can be refilled as soon as the lock
				// is released.
				OldestData = new DataUnit( MyBuffer[MyProcIndex].Data, MyBuffer[MyProcIndex].DataSize );
				MyBuffer[MyProcIndex].DataSize = 0;
				MyBuffer[MyProcIndex].HasData = false;

				MyProcIndex++;
				if ( MyProcIndex == MyBuffer.Length )
					MyProcIndex = 0;
			}

			return OldestData;
		}
	}
}
