using System.IO;

namespace System.Configuration
{
	/// <summary>
	/// One section of the application's settings, kept in an .ini file beside the program under
	/// the name of its configuration file: program.exe.config gives program.ini.
	/// </summary>
	public class ApplicationSettings : IniFile
	{
		public ApplicationSettings(string section) : base(FileName, section)
		{
		}

		private static string FileName
		{
			get
			{
				string config = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
				return Path.ChangeExtension(Path.ChangeExtension(config, null), ".ini");
			}
		}
	}
}
