/*
 * Writes a graph as GML text. The constructor opens the "graph [" block with the directed flag,
 * each Write call appends one node or edge block with its graphics and label settings, and Close
 * writes the final "]" and releases the output. The stream is ASCII, so label text goes through
 * Encode, while colors, styles and shapes go through Constants. Node sizes are measured with the
 * drawing surface from WriterBase. Blocks appear in the file in the order Write is called.
 */
using System;
using System.IO;
using System.Text;
using System.Drawing;
using Structure.Graph2D.IO;
using Structure.Graph2D.yWorks;

namespace Structure.Graph2D.GML {
	/// <summary>
	/// Writes a graph in GML format.
	/// </summary>
	public class Writer : Structure.Graph2D.IO.WriterBase {
		#region Class Variable

		private TextWriter _writer = null;
		#endregion
		
    /// <summary>
    /// Creates a writer for the given output file.
    /// </summary>
    /// <param name="fileName">The output file name
    /// </param>
    public Writer (string fileName) 
      : this (new System.IO.FileStream (fileName, FileMode.Create, FileAccess.Write)) { }
		/// <summary>
		/// The file constructor opens with FileMode.Create, which replaces an existing file. The
		/// StreamWriter takes over the stream and closes it in Close.
		/// </summary>
		public Writer(Stream stream) {

      this._writer = new StreamWriter(stream, System.Text.Encoding.ASCII);
 
      // Initialize the GML document.
			this._writer.WriteLine("graph");
			this._writer.WriteLine("[");
      this._writer.WriteLine("directed 1");
		}

    /// <summary>
    /// Method to encode UNICODE characters in a GML file.
    /// </summary>
    /// <param name="value">
    /// A string value with characters to encode.
    /// </param>
    /// <returns>
    /// A string value with encoded characters that can be imported into a GML editor.
    /// </returns>
		private static string Encode(string value) {

			string encoded = "";

			// "|+" must be replaced before "|"; otherwise it would become a newline followed by
			// '+'. For example, "a|+b|c" becomes "a", "b" and "c" on three lines.
			value = value.Replace("|+", "\n").Replace("|", "\n");

			for (int i = 0; i < value.Length; i++) {

				char c = value[i];
				int code = System.Convert.ToInt32(c);
				// Non-ASCII characters, '&' and '"' become hex entities, e.g. 'é' becomes
				// "&#xe9;", since the stream is ASCII and '"' would end the quoted value.
				if (code >= 128 || c == '&' || c == '"') {
          encoded += string.Format("&#x{0};", code.ToString("x"));
				}
				else
					encoded += c;
			}
			return encoded;
		}

    /// <summary>
    /// Writes source and target ids, then a graphics block, then a label block that stays empty
    /// when the edge has no text.
    /// </summary>
    public override void Write(Structure.Graph2D.IO.Edge edge) {

			this._writer.WriteLine("edge");
			this._writer.WriteLine("[");
      this._writer.WriteLine("source {0}", edge.SourceId);
      this._writer.WriteLine("target {0}", edge.TargetId);
			this._writer.WriteLine("graphics");
			this._writer.WriteLine("[");
      // Smooth bends, style and arrow are written only when they differ from the plain setting.
      if (edge.SmoothBends) {
        this._writer.WriteLine("smoothBends 1");
			}
      if (edge.Style != EdgeStyle.Normal) {
        this._writer.WriteLine("style \"{0}\"", Constants.Encode(edge.Style));
			}
      this._writer.WriteLine("fill \"{0}\"", Constants.Encode(edge.Color));
			// Widths of 1 or less are left out. Widths above 5 throw NotSupportedException.
			if (edge.Width > 1) {
				
        if (edge.Width > 5) {
					throw new System.NotSupportedException();
				}
        this._writer.WriteLine("width {0}", edge.Width);
			}
      if (edge.TargetArrow != ArrowStyle.None) {
        this._writer.WriteLine("targetArrow \"{0}\"", Constants.Encode(edge.TargetArrow));
			}
			this._writer.WriteLine("]");
			this._writer.WriteLine("LabelGraphics");
			this._writer.WriteLine("[");
      if (!String.IsNullOrEmpty(edge.Text)) {
        this._writer.WriteLine("text \"{0}\"", Encode(edge.Text));
        // The label is written even when hidden; visible 0 only switches it off.
        if (!edge.TextVisible) {
          this._writer.WriteLine("visible 0");
        }
        if (!edge.BackgroundColor.IsEmpty) {
          this._writer.WriteLine("fill \"{0}\"", Constants.Encode(edge.BackgroundColor));
        }
        this._writer.WriteLine("color \"{0}\"", Constants.Encode(edge.TextColor));
        this._writer.WriteLine("fontSize {0}", Constants.EncodeFontSize(edge.Font));
        this._writer.WriteLine("fontName \"{0}\"", edge.Font.Name);
        // Fixed label placement centered on the edge.
        this._writer.WriteLine("model \"three_center\"");
        this._writer.WriteLine("position \"tcentr\"");
			}
			this._writer.WriteLine("]");
			this._writer.WriteLine("]");
		}

    /// <summary>
    /// Writes the id and optional label, then a graphics block, then a label-style block that is
    /// always filled with color and font.
    /// </summary>
    public override void Write(Structure.Graph2D.IO.Node node) {
			
			this._writer.WriteLine("node");
			this._writer.WriteLine("[");
      this._writer.WriteLine("id {0}", node.Id);
      if (!String.IsNullOrEmpty(node.Text)) {
        this._writer.WriteLine("label \"{0}\"", Encode(node.Text));
			}
			this._writer.WriteLine("graphics");
			this._writer.WriteLine("[");
      // The box size comes from measuring the text with the node's font, and ToSize truncates
      // fractions. x and y are written as 0. A node without text gets no size keys.
      if (!String.IsNullOrEmpty(node.Text)) {
        Size size = this.Canvas.MeasureString(node.Text, node.Font).ToSize();
        this._writer.WriteLine("x {0}", 0);
        this._writer.WriteLine("y {0}", 0);
        this._writer.WriteLine("w {0}", size.Width);
        this._writer.WriteLine("h {0}", size.Height);
			}
      this._writer.WriteLine("type \"{0}\"", Constants.Encode(node.Shape));
      // A shadow needs both a positive size and a color; the same size is used for both offsets.
      if (node.ShadowSize > 0 && !node.ShadowColor.IsEmpty) {
        this._writer.WriteLine("dropShadowColor \"{0}\"", Constants.Encode(node.ShadowColor));
        this._writer.WriteLine("dropShadowOffsetX {0}", node.ShadowSize);
        this._writer.WriteLine("dropShadowOffsetY {0}", node.ShadowSize);
			}
      if (!node.BorderColor.IsEmpty) {
        this._writer.WriteLine("outline \"{0}\"", Constants.Encode(node.BorderColor));
			}
			if (!node.BackgroundColor.IsEmpty) {
				this._writer.WriteLine("fill \"{0}\"", Constants.Encode(node.BackgroundColor));
			}
			this._writer.WriteLine("]");
			this._writer.WriteLine("LabelGraphics");
			this._writer.WriteLine("[");
      if (!String.IsNullOrEmpty(node.Text)) {
        this._writer.WriteLine("text \"{0}\"", Encode(node.Text));
			}
      this._writer.WriteLine("color \"{0}\"", Constants.Encode(node.TextColor));          
      this._writer.WriteLine("fontSize {0}", Constants.EncodeFontSize(node.Font));
      this._writer.WriteLine("fontName \"{0}\"", node.Font.Name);
      this._writer.WriteLine("anchor \"c\"");
			this._writer.WriteLine("]");
			this._writer.WriteLine("]");
		}

    /// <summary>
    /// Setting _writer to null makes a second Close skip the closing bracket. Disposing the
    /// StreamWriter closes the stream, and base.Close then frees the measuring canvas.
    /// </summary>
    public override void Close() {
      if (_writer != null) {
        _writer.WriteLine("]");
        _writer.Dispose();
        _writer = null;
      }
      base.Close();
    }
	}
}
