/*
 * Static helpers for backslash paths and for ordering entries.
 */
using System;
using Explorer.Model;

namespace Explorer.Model
{
    public class Tools
	{
        /// <summary>
        /// Year 1 marks a default, unset DateTime.
        /// </summary>
        public static bool DateTimeValid(DateTime date)
        {
            return (date.Year != 1);
        }
		public static bool IsAbsolutePath(string path)
		{
			if (string.IsNullOrEmpty(path)) return false;
			// A path is absolute when it is rooted at a backslash or starts with a drive such as
			// C:\.
			return path.StartsWith("\\") || path.IndexOf(":\\") == 1;
		}
        /// <summary>
        /// Orders by kind in enum order, then by name ignoring case.
        /// </summary>
        public static int NameCompare(Entry x, Entry y)
        {
            int result = Convert.ToInt32(x.Kind) - Convert.ToInt32(y.Kind);
            if (result == 0)
            {
                return string.Compare(x.Name, y.Name, true);
            }
            return result;
        }
        /// <summary>
        /// Within one kind, newer times sort first; entries without a valid time sort before those
        /// with one.
        /// </summary>
        public static int DateCompare(Entry x, Entry y)
        {
            int result = Convert.ToInt32(x.Kind) - Convert.ToInt32(y.Kind);
            if (result == 0)
            {
                bool xTimeValid = DateTimeValid(x.LastWriteTime);
                bool yTimeValid = DateTimeValid(y.LastWriteTime);
                if (xTimeValid && yTimeValid)
                {
                    return -DateTime.Compare(x.LastWriteTime, y.LastWriteTime);
                }
                if (xTimeValid) return 1;
                if (yTimeValid) return -1;
                return 0;
            }
            return result;
        }
        /// <summary>
        /// Drops a trailing backslash except from a drive root: C:\dir\ gives C:\dir, while C:\ is
        /// kept.
        /// </summary>
        public static string FolderNameToFileName(string path)
        {
            if (string.IsNullOrEmpty(path)) return "";
            if (path.EndsWith("\\") && !path.EndsWith(":\\")) return path.Substring(0,path.Length-1); 
            return path;
        }
        public static string FileNameToFolderName(string path)
        {
            if (string.IsNullOrEmpty(path)) return "";
            if (!path.EndsWith("\\")) return path + "\\";
            return path; 
        }
        /// <summary>
        /// The path keeps its trailing backslash: C:\dir\a.txt gives C:\dir\ and a.txt, while a
        /// drive root or a name without a backslash is all name.
        /// </summary>
        public static void Split(string fileName, out string path, out string name)
        {
            if (fileName.EndsWith(":\\"))
            {
                path = "";
                name = fileName;
                return;
            }
            int separatorIndex = fileName.LastIndexOf('\\');
            if (separatorIndex < 0)
            {
                path = "";
                name = fileName;
                return;
            }
            path = fileName.Substring(0,separatorIndex+1);
            name = fileName.Substring(separatorIndex+1);
        }
	}
}
