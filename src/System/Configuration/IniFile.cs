/*
 * Parses an .ini file once, in the constructor, into a case-insensitive map from section name to a
 * case-insensitive name/value collection; the read methods only look things up afterwards.
 * ReadString splits a "section\key" name, and the typed readers parse its result or fall back to
 * their default. The Read overloads pass the caller's current value as that default and write the
 * result back.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;

namespace System.Configuration
{
	/// <summary>
	/// Reads a Windows .ini file: [section] headers, key=value lines and ';' comments. Keys are
	/// named "section\key"; a key without a section is looked up in the default section.
	/// </summary>
	public class IniFile : ISettingsReader
	{
		/// <summary>
		/// Section names compare ordinal-ignore-case, so [Main] and [main] feed the same
		/// collection.
		/// </summary>
		private Dictionary<string, NameValueCollection> _sections =
			new Dictionary<string, NameValueCollection>(StringComparer.OrdinalIgnoreCase);
		private string _defaultSection;

		public IniFile(string fileName) : this(fileName, "")
		{
		}

		/// <summary>
		/// A missing file leaves the map empty, so every read returns its default.
		/// </summary>
		protected IniFile(string fileName, string defaultSection)
		{
			_defaultSection = defaultSection;
			if (!File.Exists(fileName))
				return;
			// The encoding comes from the byte-order mark, so UTF-16 .udl files read too.
			using (TextReader reader = System.Text.FileStream.CreateReader(fileName))
			{
				// Lines before the first header go into the section named by the empty string,
				// which is also the default section of the public constructor.
				NameValueCollection section = ReadSection("");
				string line;
				while ((line = reader.ReadLine()) != null)
				{
					line = line.Trim();
					if (line.Length == 0 || line.StartsWith(";"))
						continue;
					if (line.StartsWith("[") && line.EndsWith("]"))
					{
						// A header that appears again returns the same collection, so its keys
						// merge; a repeated key overwrites the earlier value.
						section = ReadSection(line.Substring(1, line.Length - 2).Trim());
						continue;
					}
					int equals = line.IndexOf('=');
					// Requiring equals > 0 skips lines with no '=' and lines with an empty key.
					// Only the first '=' splits, so "a=b=c" gives key "a" and value "b=c".
					if (equals > 0)
						section[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
				}
			}
		}

		public NameValueCollection ReadSection(string section)
		{
			NameValueCollection result;
			// An unknown section is added as an empty collection, so even lookups of absent
			// sections grow the map.
			if (!_sections.TryGetValue(section, out result))
			{
				result = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
				_sections.Add(section, result);
			}
			return result;
		}

		public string ReadString(string key, string defaultValue)
		{
			string section = _defaultSection;
			// LastIndexOf lets section names hold backslashes: "a\b\key" reads "key" from section
			// "a\b".
			int separator = key.LastIndexOf('\\');
			if (separator >= 0)
			{
				section = key.Substring(0, separator);
				key = key.Substring(separator + 1);
			}
			string result = ReadSection(section)[key];
			return result ?? defaultValue;
		}

		public bool ReadBoolean(string key, bool defaultValue)
		{
			string value = ReadString(key, null);
			if (value == null)
				return defaultValue;
			int number;
			// Integers count as booleans: "0" is false and any other integer is true. Other text
			// must parse as True or False in any case, else bool.Parse throws FormatException.
			if (int.TryParse(value, out number))
				return number != 0;
			return bool.Parse(value);
		}

		public float ReadSingle(string key, float defaultValue)
		{
			string value = ReadString(key, null);
			// Invariant culture means "1.5" parses the same on every locale; malformed text throws
			// rather than falling back to the default.
			return value == null ? defaultValue : float.Parse(value, CultureInfo.InvariantCulture);
		}

		public int ReadInt32(string key, int defaultValue)
		{
			string value = ReadString(key, null);
			return value == null ? defaultValue : int.Parse(value, CultureInfo.InvariantCulture);
		}

		public string[] ReadStrings(string key)
		{
			string value = ReadString(key, null);
			// Parts are not trimmed, so "a, b" gives "a" and " b"; an empty value gives one empty
			// string.
			return value == null ? new string[0] : value.Split(',');
		}

		public string Read(string key, ref string value)
		{
			return value = ReadString(key, value);
		}

		public bool Read(string key, ref bool value)
		{
			return value = ReadBoolean(key, value);
		}

		public float Read(string key, ref float value)
		{
			return value = ReadSingle(key, value);
		}

		public int Read(string key, ref int value)
		{
			return value = ReadInt32(key, value);
		}

		public void Dispose()
		{
			// Only the parsed map is cleared; the file reader was already closed when the
			// constructor finished.
			_sections.Clear();
		}
	}
}
