/*
 * Accepts or rejects strings by wildcard masks. Masks arrive as a comma- or semicolon-separated
 * list: a leading "-" marks an exclusion, and "+" or nothing marks an inclusion. Each mask is
 * compiled into an anchored regular expression. A text is rejected if any exclusion matches;
 * otherwise it is accepted if there are no inclusions or one of them matches. Subclasses adjust
 * this through NormalizedMask, NormalizedText and the AddIncludeMask and AddExcludeMask hooks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Text {
	public class StringFilter {
		/// <summary>
		/// Only * and ? act as wildcards; everything else is escaped. "*.txt" becomes ^.*\.txt$, so
		/// the whole text must match.
		/// </summary>
		public static string WildcardToRegex(string pattern) {
			return "^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
		}

		/// <summary>
		/// Holds the compiled expressions and, alongside them, the original mask strings for
		/// subclasses that inspect them.
		/// </summary>
		private class MaskList : List<Regex> {
			private List<string> _masks = new List<string>();
			private bool _caseSensitive;

			public MaskList(bool caseSensitive) {
				this._caseSensitive = caseSensitive;
			}

			public void Add(string mask) {
				_masks.Add(mask);
                RegexOptions options = RegexOptions.Compiled | RegexOptions.Singleline;
				if (!_caseSensitive) {
					options |= RegexOptions.IgnoreCase;
				}
				Regex regex = new Regex(StringFilter.WildcardToRegex(mask), options);
				Add(regex);
			}

			public string[] Masks {
				get {
					return _masks.ToArray();
				}
			}
		}

		private MaskList _includeMasks;
		private MaskList _excludeMasks;

		private void Initialize(bool caseSensitive) {
			this._includeMasks = new MaskList(caseSensitive);
			this._excludeMasks = new MaskList(caseSensitive);
		}

		public StringFilter(bool caseSensitive) {
			Initialize(caseSensitive);
		}

		public StringFilter(string masks, bool caseSensitive) {
			Initialize(caseSensitive);
			Add(masks);
		}

		protected string[] IncludeMasks {
			get {
				return _includeMasks.Masks;
			}
		}

		protected string[] ExcludeMasks {
			get {
				return _excludeMasks.Masks;
			}
		}

		/// <summary>
		/// Items are trimmed. An item left empty, such as one between ";;" or a lone "-", is
		/// dropped by Include or Exclude.
		/// </summary>
		public void Add(string masks) {
			string masksNormalized = masks.Replace(";", ",");
			foreach (string includeMask in masksNormalized.Split(',')) {
				string trimmedMask = includeMask.Trim();
				if (trimmedMask.StartsWith("-")) {
					Exclude(trimmedMask.Substring(1));
				} else if (trimmedMask.StartsWith("+")) {
					Include(trimmedMask.Substring(1));
				} else {
					Include(trimmedMask);
				}
			}
		}

		protected virtual string NormalizedMask(string mask) {
			return mask;
		}

		protected virtual string NormalizedText(string text) {
			return text;
		}

		protected virtual void AddIncludeMask(string mask) {
			_includeMasks.Add(mask);
		}

		protected virtual void AddExcludeMask(string mask) {
			_excludeMasks.Add(mask);
		}

		public void Include(string mask) {
			mask = NormalizedMask(mask);
			if (!string.IsNullOrEmpty(mask)) {
				AddIncludeMask(mask);
			}
		}

		public void Exclude(string mask) {
			mask = NormalizedMask(mask);
			if (!string.IsNullOrEmpty(mask)) {
				AddExcludeMask(mask);
			}
		}

		static private bool Match(string text, MaskList masks) {
			foreach (Regex regex in masks) {
				if (regex.IsMatch(text)) {
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Exclusions win over inclusions; with no inclusions, every text that is not excluded is
		/// accepted.
		/// </summary>
		public virtual bool Accepts(string text) {
			text = NormalizedText(text);
			if (Match(text, _excludeMasks)) {
				return false;
			}
			if ((_includeMasks.Count == 0) || Match(text, _includeMasks)) {
				return true;
			}
			return false;
		}

		public virtual bool AcceptsAll() {
			if ((_excludeMasks.Count == 0) && (_includeMasks.Count == 0)) {
				return true;
			}
			return false;
		}
	}
}
