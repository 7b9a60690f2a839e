/*
 * Keeps its own copy of the first SourceSize bytes of a buffer, so later writes to the source
 * don't change it. Dispose only drops the array and zeroes the size.
 */
using System;

namespace BRILERIA
{
	public class DataUnit : IDisposable
	{

		/******************************/
		/*         全域變數定義       */
		/******************************/

		private byte[]		MyData;
		private int			MyDataSize = 0;

		/******************************/
		/*         建構子宣告         */
		/******************************/

		public DataUnit( byte[] SourceData, int SourceSize )
		{
			// The array is exactly SourceSize long, so Data.Length equals DataSize; a SourceSize
			// beyond the source length makes Array.Copy throw.
			MyData = new byte[SourceSize];
			Array.Copy( SourceData, MyData, SourceSize );
			MyDataSize = SourceSize;
		}

		public void Dispose()
		{
			// After Dispose, Data returns null and DataSize returns 0.
			MyData = null;
			MyDataSize = 0;
		}


		/******************************/
		/*        建構子參數宣告      */
		/******************************/

		/*---------------------------------*/
		/*            資料內容             */
		/*---------------------------------*/

		public byte[] Data
		{
			get
			{
				return MyData;
			}
		}

		/*---------------------------------*/
		/*            資料長度             */
		/*---------------------------------*/

		public int DataSize
		{
			get
			{
				return MyDataSize;
			}
		}
	}
}
