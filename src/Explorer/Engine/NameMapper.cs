/*
 * Rewrites paths between two prefixes by cutting a leading outer prefix and putting the inner one
 * in its place, or the other way round. Both prefixes pass through Tools.FileNameToFolderName when
 * set.
 */
using Explorer.Model;

namespace Explorer.Engine
{
	/// <summary>
	/// Maps file paths of some type of file system to file paths of base file system.
	/// </summary>
	public class NameMapper
	{
		#region Fields

		private string _outerPrefix;
		private string _innerPrefix;

		#endregion

		#region Constructors

		public NameMapper(string outerPrefix, string innerPrefix)
		{
			OuterPrefix = outerPrefix;
			InnerPrefix = innerPrefix;
		}

		#endregion

		#region Properties

		public string OuterPrefix
		{
			get { return _outerPrefix;	}
			set { _outerPrefix = Tools.FileNameToFolderName(value); }
		}

		public string InnerPrefix
		{
			get { return _innerPrefix; }
			set { _innerPrefix = Tools.FileNameToFolderName(value); }
		}

		#endregion

		#region Methods

		public string OuterToInner(string path)
		{
			// Cuts as many characters as the stored outer prefix has, without checking that they
			// match. With stored prefixes "D:\" and "C:\data\", the path "D:\x" becomes
			// "C:\data\x".
			return _innerPrefix + path.Substring(_outerPrefix.Length);
		}

		public string InnerToOuter(string path)
		{
			return _outerPrefix + path.Substring(_innerPrefix.Length);
		}

		public void InnerToOuter(Entry entry)
		{
			// A path shorter than the inner prefix, such as the level above it, maps to the outer
			// prefix itself with an empty name.
			if (entry.Path.Length < _innerPrefix.Length)
			{
				entry.Path = _outerPrefix;
				entry.Name = "";
			}
			else
			{
				entry.Path = InnerToOuter(entry.Path);
			}
		}

		#endregion
	}
}
