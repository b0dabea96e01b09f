/*
 * Exposes the local disk through the FileSystemBase overrides, passing listings and lookups to
 * NativeUtils and all other operations straight to System.IO.
 */
using System;
using System.Security.Cryptography;
using System.IO;
using Explorer.Model;

namespace Explorer.Engine
{
	public class NativeFileSystem:FileSystemBase
	{
        public override void Open()
        {
        }
        public override Entries CreateList(string folder)
        {
            return NativeUtils.CreateList(folder);
        }
        /// <summary>
        /// Any failure during the lookup is reported as a missing entry, null.
        /// </summary>
        public override Entry GetInfo(string entryName)
        {
            try
            {
                return NativeUtils.GetInfo(entryName);
            }
            catch(Exception)
            {
                return null;
            }
        }
        public override void CreateDirectory(string folderName)
        {
            Directory.CreateDirectory(folderName);
        }
        public override void DeleteFile(string fileName)
        {
            File.Delete(fileName);
        }
        public override void DeleteDirectory(string folderName)
        {
            // The single-argument Directory.Delete removes only empty directories.
            Directory.Delete(folderName);
        }
        public override Stream OpenFile(string fileName, FileMode mode, FileAccess access, FileShare share)
        {
            return File.Open(fileName, mode, access, share);
        }
        /// <summary>
        /// Native files have no container, so the name comes back unchanged with a null container,
        /// which Reader.IsFileNative counts as native.
        /// </summary>
        public override string GetBaseFileName(string fileName, out IRawFileSystem container)
        {
            container = null;
            return fileName;
        }
	}
}
