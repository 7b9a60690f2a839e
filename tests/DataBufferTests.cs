/*
 * Checks a DataBuffer with two 16-byte slots. Move on an empty buffer gives null, a third Add
 * before any Move is refused, a message longer than a slot is refused, and freed slots are reused
 * oldest-first.
 */
using System;
using System.Text;
using Xunit;

namespace BRILERIA
{
	public class DataBufferTests
	{
		private static string Text( DataUnit Unit )
		{
			return Encoding.ASCII.GetString( Unit.Data, 0, Unit.DataSize );
		}

		[Fact]
		public void HandsBackOldestFirstDropsWhenFullAndNullWhenEmpty()
		{
			DataBuffer		Buffer = new DataBuffer( 2, 16 );

			Assert.Null( Buffer.Move() );

			Assert.True( Buffer.Add( "ALARM=START" ) );
			Assert.True( Buffer.Add( "ALARM=WATCH" ) );
			Assert.False( Buffer.Add( "ALARM=OFF" ) );
			// Eleven characters don't fit a 4-byte slot, so Add refuses even though the buffer is
			// empty.
			Assert.False( new DataBuffer( 2, 4 ).Add( "ALARM=START" ) );

			Assert.Equal( "ALARM=START", Text( Buffer.Move() ) );
			Assert.True( Buffer.Add( "ALARM=NONE" ) );
			Assert.Equal( "ALARM=WATCH", Text( Buffer.Move() ) );
			Assert.Equal( "ALARM=NONE", Text( Buffer.Move() ) );
			Assert.Null( Buffer.Move() );
		}
	}
}
