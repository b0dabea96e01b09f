/*
 * Picks a text encoding for a file or stream from its leading byte-order mark, falling back to a
 * default, and builds StreamReaders with that encoding. Files are opened read-only with sharing
 * that allows other writers. The stream overloads need a seekable stream, because they move to 0
 * to inspect the mark and restore the position afterwards.
 */
using System.Text;

namespace System.Text
{
	//{ FileStream
	
	public class FileStream
	{
		public static Encoding GetEncoding(string fileName)
		{
			return GetEncoding(fileName, (Encoding)null);
		}
		
		public static Encoding GetEncoding(string fileName, int defaultCodePage)
		{
			Encoding defaultEncoding;
			try 
			{
				// An unknown or unsupported code page falls back to Encoding.Default instead of
				// throwing.
				defaultEncoding = Encoding.GetEncoding(defaultCodePage);
			}
			catch
			{
				defaultEncoding = Encoding.Default;
			}
			return GetEncoding(fileName, defaultEncoding);
		}
		
		public static Encoding GetEncoding(System.IO.Stream stream)
		{
			return GetEncoding(stream, null);
		}
		
		public static Encoding GetEncoding(System.IO.Stream stream, Encoding defaultEncoding) 
		{
			if (defaultEncoding == null)
				defaultEncoding = Encoding.Default;
			
			if (stream == null)
				return defaultEncoding;
				
			long saveStreamPosition = stream.Position;
			try
			{
				stream.Position = 0;
				try
				{
					int byte1 = stream.ReadByte();
					int byte2 = stream.ReadByte();
					int byte3 = stream.ReadByte();
					int byte4 = stream.ReadByte();
					
					// FF FE 00 00 is the UTF-32 little-endian mark, and FF FE alone is UTF-16
					// little-endian. A stream shorter than 4 bytes yields -1 for the missing
					// reads, which matches none of the marks.
					if ((byte1 == 0xff) && (byte2 == 0xfe))
					{
						if ((byte3 == 0) && (byte4 == 0))
							return Encoding.UTF32;
						return Encoding.Unicode;
					}
					if ((byte1 == 0xfe) && (byte2 == 0xff))
						return Encoding.BigEndianUnicode;
					
					if ((byte1 == 0xef) && (byte2 == 0xbb) && (byte3 == 0xbf))
						return Encoding.UTF8;
						
					return defaultEncoding;					
				}
				catch
				{
					return defaultEncoding;
				}
			}
			finally
			{
				// Restored even when detection returns early, so the caller's stream stays where
				// it was.
				stream.Position = saveStreamPosition;
			}
		}
		
		private static System.IO.Stream OpenReaderStream(string fileName)
		{
			return new System.IO.FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
		}
		
		public static Encoding GetEncoding(string fileName, Encoding defaultEncoding) 
		{
			if (defaultEncoding == null)
				defaultEncoding = Encoding.Default;

			// A missing file yields the default instead of an exception.
			if (! System.IO.File.Exists(fileName))
				return defaultEncoding;
			
			System.IO.Stream tmp = OpenReaderStream(fileName);
			try
			{
				return GetEncoding(tmp, defaultEncoding);
			}
			finally
			{
				tmp.Close();
			}
		}

		private class Reader : System.IO.StreamReader 
		{
			public Reader(System.IO.Stream stream, Encoding encoding) : base(stream, encoding) {}	
		}
		
		/// <summary>
		/// The file is opened twice: once to inspect the mark, then again for the reader, which
		/// owns that second stream.
		/// </summary>
		public static System.IO.TextReader CreateReader(string fileName, Encoding defaultEncoding) 
		{
			return new FileStream.Reader(OpenReaderStream(fileName), GetEncoding(fileName, defaultEncoding));
		}
		
		public static System.IO.TextReader CreateReader(string fileName, int defaultCodePage)
		{
			return new FileStream.Reader(OpenReaderStream(fileName), GetEncoding(fileName, defaultCodePage));
		}
		
		public static System.IO.TextReader CreateReader(string fileName) 
		{
			return CreateReader(fileName, (Encoding)(null));
		}

		public static System.IO.TextReader CreateReader(System.IO.Stream stream) 
		{
			return new FileStream.Reader(stream, GetEncoding(stream));
		}
		
		public static System.IO.TextReader CreateReader(System.IO.Stream stream, Encoding defaultEncoding) 
		{
			return new FileStream.Reader(stream, GetEncoding(stream, defaultEncoding));
		}
	}
	
	//} FileStream
}
