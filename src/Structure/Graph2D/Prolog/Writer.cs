/*
 * Collects Prolog facts for graph nodes and edges in a list and writes them to an ASCII stream,
 * sorted, only when Close runs. A node yields a node fact plus optional class and label facts, and
 * an edge yields one edge fact. Ids are written as "n" plus the number. Text becomes a
 * single-quoted atom with quotes and newlines escaped and the first character lowercased, unless
 * it was marked with Quote, in which case the text after the prefix is written as it stands.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Structure.Graph2D.Prolog
{
	public class Writer : Structure.Graph2D.IO.WriterBase
	{
		/// <summary>
		/// Marker that Quote prepends and IsQuoted strips; text carrying it skips quoting and
		/// escaping in TextValue.
		/// </summary>
		private const string QuotePrefix = "_quoted_";

		private TextWriter _writer;
		private List<string> _predicates = new List<string>();

		public Writer(string fileName)
			: this(new System.IO.FileStream(fileName, FileMode.Create, FileAccess.Write))
		{
		}

		public Writer(Stream stream)
		{
			_writer = new StreamWriter(stream, Encoding.ASCII);
		}

		public static string Quote(string value)
		{
			if (string.IsNullOrEmpty(value))
			{
				return "";
			}
			return QuotePrefix + value;
		}

		/// <summary>
		/// The value is set to the input even when false is returned, so callers can always read
		/// it.
		/// </summary>
		private static bool IsQuoted(string text, out string value)
		{
			value = text;
			if (string.IsNullOrEmpty(text))
			{
				return false;
			}
			if (text.StartsWith(QuotePrefix))
			{
				value = text.Substring(QuotePrefix.Length);
				return true;
			}
			return false;
		}

		public override void Write(Structure.Graph2D.IO.Edge edge)
		{
			_predicates.Add(string.Format("edge({0},{1}).", NodeId(edge.SourceId), NodeId(edge.TargetId)));
		}

		private string NodeId(int id)
		{
			return string.Format("n{0}", id);
		}

		private string TextValue(string value)
		{
			if (string.IsNullOrEmpty(value))
			{
				return null;
			}
			string quotedValue;
			if (IsQuoted(value, out quotedValue))
			{
				return quotedValue;
			}
			else
			{
				// Prolog doesn't like uppercase words at start...
				string result = value.Replace("'", "\\'").Replace("\n", "\\n");
				// Example: the text It's becomes 'it\'s', and an embedded newline is written as
				// the two characters \n.
				return "'" + result.Substring(0, 1).ToLower() + result.Substring(1) + "'";
			}
		}

		public override void Write(Structure.Graph2D.IO.Node node)
		{
			_predicates.Add(string.Format("node({0}).", NodeId(node.Id)));
			string textValue;
			textValue = TextValue(node.Class);
			if (textValue != null)
			{
				_predicates.Add(string.Format("class({0},{1}).", NodeId(node.Id), textValue));
			}
			textValue = TextValue(node.Text);
			if (textValue != null)
			{
				_predicates.Add(string.Format("label({0},{1}).", NodeId(node.Id), textValue));
			}
		}

		public override void Close()
		{
			if (_writer != null)
			{
				if (_predicates != null)
				{
					// Sorting groups the facts by predicate name, so all class facts come before
					// edge, label and node facts, whatever order the Write calls came in.
					_predicates.Sort();
					foreach (var item in _predicates)
					{
						_writer.WriteLine(item);
					}
				}
				_writer.Dispose();
				// Clearing the writer makes a second Close skip the output step.
				_writer = null;
			}
			base.Close();
		}
	}
}
