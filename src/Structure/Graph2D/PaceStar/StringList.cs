/*
 * Appends each line of a text file to the list, disposing the reader even when reading fails.
 */
using System.Collections.Generic;
using System.IO;
using Structure.Graph2D.IO;

namespace Structure.Graph2D.PaceStar
{
	class StringList : List<string>
	{
		public void LoadFromFile(string fileName)
		{
			TextReader reader = System.Text.FileStream.CreateReader(fileName);
			try
			{
				string s;

				while ((s = reader.ReadLine()) != null)
				{
					this.Add(s);
				}
			}
			finally
			{
				reader.Dispose();
			}
		}
	}
}
