/*
 * Filters paths with one mask list split by kind. Masks containing ':' or '\' go to a folder
 * filter tested against the whole text; all others go to a file filter tested against the file
 * name alone. A path is accepted only when both filters accept it, and both ignore case.
 */
using System;

namespace System.IO {
    public class FileFilter : System.Text.StringFilter {
        private PlainFileFilter _fileFilter = new PlainFileFilter();
        private PlainFolderFilter _folderFilter = new PlainFolderFilter();

        public FileFilter() : base(false) {
        }

        public FileFilter(string masks) : base(false) {
            Add(masks);
        }

        private bool IsFolderMask(string mask) {
            return mask.IndexOfAny(new char[] { ':', '\\' }) >= 0;
        }

        protected override void AddIncludeMask(string mask) {
            if (IsFolderMask(mask)) {
                _folderFilter.Include(mask);
            } else {
                _fileFilter.Include(mask);
            }
        }

        protected override void AddExcludeMask(string mask) {
            if (IsFolderMask(mask)) {
                _folderFilter.Exclude(mask);
            } else {
                _fileFilter.Exclude(mask);
            }
        }

        public override bool Accepts(string text) {
            return _folderFilter.Accepts(text) && _fileFilter.Accepts(text);
        }

        public override bool AcceptsAll() {
            return _folderFilter.AcceptsAll() && _fileFilter.AcceptsAll();
        }
    }
}
