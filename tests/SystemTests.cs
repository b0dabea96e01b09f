using System.IO;
using System.Configuration;
using Xunit;

public class SettingsTests
{
	[Fact]
	public void IniFileReadsSectionsKeysAndUtf16()
	{
		string file = Path.GetTempFileName();
		File.WriteAllText(file, "; comment\r\n[oledb]\r\nProvider=SQLOLEDB;Data Source=x=y\r\n[ODBC]\r\nDRIVER=SQLite3\r\n", System.Text.Encoding.Unicode);
		using (var ini = new IniFile(file))
		{
			Assert.Equal("SQLOLEDB;Data Source=x=y", ini.ReadString("oledb\\Provider", null));
			Assert.Equal("SQLite3", ini.ReadSection("ODBC")["DRIVER"]);
			Assert.Equal("none", ini.ReadString("oledb\\Missing", "none"));
		}
	}
}
