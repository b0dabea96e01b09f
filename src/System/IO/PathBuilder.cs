/*
 * Holds an absolute path as a list of segments and uses that form to compute relative paths
 * between two locations.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace System.IO {
    public class PathBuilder {
        public List<string> Items = new List<string>();

        public PathBuilder() {
        }

        public PathBuilder(string path) {
            FullPath = path;
        }

        public static string GetRelativePath(string fromPath, string toPath) {
            PathBuilder fromBuilder = new PathBuilder(fromPath);
            return fromBuilder.GetRelativePath(toPath);
        }

        /// <summary>
        /// Counts the leading segments both paths share, ignoring case. It then adds one ".." per
        /// remaining segment of this path and appends the rest of toPath. From C:\a\b to
        /// C:\a\c\d.txt the shared segments are "C:" and "a", giving "..\c\d.txt". Two equal paths
        /// give null.
        /// </summary>
        public string GetRelativePath(string toPath) {
            PathBuilder toBuilder = new PathBuilder(toPath);
            int i = 0;
            while ((i < Items.Count) && (i < toBuilder.Items.Count) && (string.Compare(Items[i], toBuilder.Items[i], true) == 0)) {
                i++;
            }
            PathBuilder ParentBuilder = new PathBuilder();
            for (int j = Items.Count - i; j > 0; j--) {
                ParentBuilder.Items.Add(@"..");
            }
            for (int j = i; j < toBuilder.Items.Count; j++) {
                ParentBuilder.Items.Add(toBuilder.Items[j]);
            }
            return ParentBuilder.FullPath;
        }

        /// <summary>
        /// Joins the segments with "\"; an empty list gives null rather than an empty string.
        /// </summary>
        public string FullPath {
            get {
                string Result = null;
                foreach (string Item in Items) {
                    if (Result == null) {
                        Result = Item;
                    } else {
                        Result = Result + "\\" + Item;
                    }
                }
                return Result;
            }
            set {
                Items.Clear();
                if (!string.IsNullOrEmpty(value)) {
                    // Relative paths are resolved against the current directory first, '/'
                    // becomes '\' and doubled separators become one, all but the leading pair of
                    // a network path such as \\server\share. A trailing separator leaves an
                    // empty last item, which counts as a level.
                    string FullPath = Path.GetFullPath(value).Replace("/", "\\");
                    FullPath = FullPath.Substring(0, 1) + FullPath.Substring(1).Replace(@"\\", @"\");
                    foreach (string Item in FullPath.Split(new char[] { '\\' })) {
                        Items.Add(Item);
                    }
                }
            }
        }
    }
}
