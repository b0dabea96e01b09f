/*
 * Declares a disposable writer of keyed settings. It has typed WriteX methods and matching Write
 * overloads for string, boolean, float and integer values, plus Delete by key.
 */
namespace System.Configuration
{
#region ISettingsWriter interface
	public interface ISettingsWriter : IDisposable
	{
		#region Interface

		void WriteString(string key, string value);
		void WriteBoolean(string key, bool value);
		void WriteSingle(string key, float value);
		void WriteInt32(string key, int value);

		void Write(string key, string value);
		void Write(string key, bool value);
		void Write(string key, float value);
		void Write(string key, int value);

		void Delete(string key);

		#endregion
	}
#endregion
}
