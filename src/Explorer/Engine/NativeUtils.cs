/*
 * Builds Entry objects from the local disk: an empty folder name lists the drives, and any other
 * folder yields an up-folder entry followed by its subdirectories and then its files. File and
 * directory details are copied from FileInfo and DirectoryInfo. GetPath cuts the parent path, with
 * its trailing backslash, from a full name.
 */
using System;
using System.IO;
using Explorer.Model;

namespace Explorer.Engine
{
    public class NativeUtils
    {
        /// <summary>
        /// Each drive becomes a folder entry named by its root, such as C:\.
        /// </summary>
        public static Entries CreateList()
        {
            Entries result = new Entries();
            foreach (DriveInfo d in DriveInfo.GetDrives())
            {
                Entry entry = new Entry();
                try
                {
                    entry.Kind = EntryKind.Folder;
                    entry.Name = d.Name;
                    result.Add(entry);
                }
                catch (Exception)
                {
                }
            }
            return result;
        }
        /// <summary>
        /// A name that is neither an existing file nor an existing directory gives null.
        /// </summary>
        public static Entry GetInfo(string entryName)
        {
            if (string.IsNullOrEmpty(entryName)) return null;

            if (File.Exists(entryName))
            {
                return GetInfo(new FileInfo(entryName));
            }
            if (Directory.Exists(entryName))
            {
                return GetInfo(new DirectoryInfo(entryName));
            }
            return null;
        }
        /// <summary>
        /// Examples: C:\dir\a.txt gives C:\dir\; C:\dir\ is first trimmed to C:\dir and gives C:\;
        /// a drive root such as C:\ gives an empty path.
        /// </summary>
        private static string GetPath(string fullName)
        {
            if (string.IsNullOrEmpty(fullName)) return "";
            // Entries keep backslash paths, also where the system separator is '/'.
            fullName = fullName.Replace(System.IO.Path.DirectorySeparatorChar, '\\');
            // drive root path
            if (fullName.EndsWith(":\\")) return "";

            if (fullName.EndsWith("\\")) fullName = fullName.Substring(0, fullName.Length - 1);

            int separatorIndex = fullName.LastIndexOf("\\");
            if (separatorIndex < 0) return "";
            return fullName.Substring(0, separatorIndex + 1);
        }
        public static Entry GetInfo(FileInfo info)
        {
            Entry item = new Entry();
            item.Kind = EntryKind.File;
            item.Name = info.Name;
            item.Size = info.Length;
            item.LastWriteTime = info.LastWriteTime;
            item.Path = GetPath(info.FullName);
            item.Attributes = info.Attributes;
            return item;
        }
        public static Entry GetInfo(DirectoryInfo info)
        {
            Entry item = new Entry();
            item.Kind = EntryKind.Folder;
            item.Name = info.Name;
            item.LastWriteTime = info.LastWriteTime;
            item.Path = GetPath(info.FullName);
            item.Attributes = info.Attributes;
            return item;
        }
        public static Entries CreateList(string folder)
        {
            if (string.IsNullOrEmpty(folder)) return CreateList();
            if (!folder.EndsWith("\\")) folder += "\\";

            Entries result = new Entries();

            // For a non-empty folder the first entry is always the up-folder entry, with the
            // listed folder as its Path and an empty name.
            Entry root = new Entry();
            root.Kind = EntryKind.UpFolder;
            root.Path = folder;
            result.Add(root);

            // A missing or unreadable folder still returns the list with its up-folder entry, and
            // entries read before the failure stay in it.
            try
            {
                DirectoryInfo info = new DirectoryInfo(folder);
                foreach (DirectoryInfo d in info.GetDirectories())
                {
                    result.Add(GetInfo(d));
                }
                foreach (FileInfo fi in info.GetFiles())
                {
                    result.Add(GetInfo(fi));
                }
            }
            catch (Exception)
            {
            }
            return result;
        }
    }
}
