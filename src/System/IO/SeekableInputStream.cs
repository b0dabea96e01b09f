/*
 * Makes a forward-only input stream seekable by tracking its own position. Forward seeks read and
 * discard bytes. Backward seeks close the base stream, get a fresh one from the rewinder delegate
 * and read forward again from 0. Length comes from the given length or, when none was given, from
 * the base stream, and writing is rejected.
 */
using System;

namespace System.IO
{
	//{ SeekableInputStream, 
	
	public class SeekableInputStream : Stream
	{
		// StreamCreator	
		public delegate Stream StreamCreator();
		
		//{ Instance members
		
		//{ Construction/Destruction
		
		public SeekableInputStream(Stream baseStream, StreamCreator rewinder, long baseLength) 
		{
			_base = baseStream; 
			_position = 0;
			_rewinder = rewinder;
			_baseLength = baseLength;
		}
		
		public SeekableInputStream(System.IO.Stream baseStream, StreamCreator rewinder) 
		{
			_base = baseStream; 
			_position = 0;
			_rewinder = rewinder;
			// A value of -1 makes Length ask the base stream on each call.
			_baseLength = -1;
		}
		
		protected override void Dispose(bool disposing)
		{
			if (_base != null)
			{
				_base.Dispose(); 
				_base = null;
			}
			base.Dispose(disposing);
		}

		//} Construction/Destruction
		
		//{ FBase		
		
		private Stream _base;
		
		private long _position;		
		private long _baseLength;		
		
		/// <summary>
		/// Must return a new stream positioned at the start of the same data; when it is null,
		/// backward seeks throw NotSupportedException.
		/// </summary>
		private StreamCreator _rewinder;
		
		//} FBase
		
		//{ Read overrides

		public override bool CanRead { get { return _base.CanRead; } }
		
		public override bool CanSeek { get { return true; } }		
		
		public override bool CanWrite { get { return false; } }
		
		public override void Close() 
		{
			if (_base != null)
			{
				_base.Close(); 
				_base.Dispose();
				_base = null;
			}
		}

		public override long Length 
		{ 
			get 
			{
				if (_baseLength < 0)
					return _base.Length; 
				return _baseLength;
			}
		}
		
		public override long Position
		{
			get { return _position; }
			
			set 
			{ 
				if (value != _position)
					Seek(value, SeekOrigin.Begin); 
			}
		}	
		
		//} Read overrides
		
		//{ Unsupported
		
		public override void Flush() {}
		
		public override void Write(byte[] buffer, int offset, int count)
		{
			// A zero-length write is accepted as a no-op; any real write throws.
			if (count > 0)
				throw new System.NotSupportedException();
		}
		
		public override void SetLength(long value)
		{
			// Setting the current length is allowed as a no-op.
			if (value != Length)
				throw new System.NotSupportedException();
		}
		
		//} Unsupported
		
		//{ Implementation

		public override long Seek(long offset, SeekOrigin origin)
		{
			long currentPosition = Position;
			long newPosition;
			switch (origin)
			{
				case System.IO.SeekOrigin.Begin : newPosition = offset; break;
				case System.IO.SeekOrigin.Current : newPosition = currentPosition + offset; break;
				case System.IO.SeekOrigin.End : newPosition = Length + offset; break;
				default : newPosition = currentPosition; break;
			}
			
			// Returning here also lets a seek to the current position succeed without touching the
			// base stream.
			if (newPosition == currentPosition)
				return newPosition;
			if (newPosition < 0)
				throw new System.ArgumentException("Attempted seeking before the start of the stream");
			if (newPosition > Length)
				throw new System.ArgumentException("Attempted seeking after the end of the stream");
			// Example: at 5000, seeking to 100 reopens the base stream, and the recursive call
			// then reads 100 bytes forward from 0.
			if (newPosition < currentPosition)
			{
				if (_rewinder == null)
					throw new System.NotSupportedException();
				
				//Rewind the stream (no need to do a read)
				_base.Close(); 
				_base.Dispose();
				_base = null;
				_position = 0;
				_base = _rewinder();
				
				return Seek(newPosition, System.IO.SeekOrigin.Begin);
			}
			
			// Discards data through Read in chunks of up to 1024 bytes, so _position advances
			// along with it.
			byte[] buffer = new byte[1024];
			while (newPosition > currentPosition)
			{
				long readSize = newPosition - currentPosition;
				if (readSize > buffer.Length)
					readSize = buffer.Length;
				int read = Read(buffer, 0, Convert.ToInt32(readSize));
				// A base stream that ends before its declared length never reaches the target.
				if (read == 0)
					throw new System.ArgumentException("Attempted seeking after the end of the stream");
				currentPosition += read;
			}
			
			return newPosition;
		}
		
		public override int Read(byte[] buffer, int offset, int count)
		{
			if (count <= 0)
				return 0;
			// Reads are clipped to the declared Length, so a base stream longer than baseLength
			// appears truncated.
			long available = Length - _position;
			if (count > available)
			{
				count = (int)available;
				if (count <= 0)
					return 0;
			}
			int result = _base.Read(buffer, offset, count);
			_position += result;
			return result;
		}

		//} Implementation
		
		//} Instance members
	}
	
	//} SeekableInputStream
}
