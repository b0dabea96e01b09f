/*
 * Declares a disposable reader of keyed settings as strings, booleans, floats, integers and string
 * arrays. Each ReadX method takes a default value, and each Read overload takes the value by
 * reference and returns the same type.
 */
namespace System.Configuration
{
#region ISettingsReader
	public interface ISettingsReader : IDisposable
	{
		#region Interface

		string ReadString(string key, string defaultValue);
		bool ReadBoolean(string key, bool defaultValue);
		float ReadSingle(string key, float defaultValue);
		int ReadInt32(string key, int defaultValue);
		string[] ReadStrings(string key);

		string Read(string key, ref string value);
		bool Read(string key, ref bool value);
		float Read(string key, ref float value);
		int Read(string key, ref int value);

		#endregion
	}
#endregion
}
