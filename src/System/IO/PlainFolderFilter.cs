/*
 * Matches masks against the whole text unchanged instead of only its file name.
 */
namespace System.IO {
    public class PlainFolderFilter : PlainFileFilter {
        public PlainFolderFilter() {
        }

        public PlainFolderFilter(string masks) : base(masks) {
        }

        protected override string NormalizedText(string text) {
            return text;
        }
    }
}
