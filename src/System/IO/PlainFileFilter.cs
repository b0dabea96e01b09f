/*
 * Matches only the file name of each text. A name without an extension gets a trailing "." so
 * masks such as "*." or "*.*" match it too.
 */
namespace System.IO {
    public class PlainFileFilter : System.Text.StringFilter {
        public PlainFileFilter() : base(false) {
        }

        public PlainFileFilter(string masks) : base(masks, false) {
        }

        protected override string NormalizedText(string text) {
            string filename = Path.GetFileName(text);
            if (string.IsNullOrEmpty(Path.GetExtension(filename))) { // Some filters implicitly refer to files with a '.'
                return filename + ".";
            }
            return filename;
        }

        /// <summary>
        /// True when there are no masks at all, or when there are no exclusions and an include mask
        /// is exactly "*" or "*.*".
        /// </summary>
        public override bool AcceptsAll() {
            if (base.AcceptsAll()) {
                return true;
            }
            if (ExcludeMasks.Length > 0) {
                return false;
            }
            foreach (string mask in IncludeMasks) {
                if (mask == "*") {
                    return true;
                }
                if (mask == "*.*") {
                    return true;
                }
            }
            return false;
        }
    }
}
