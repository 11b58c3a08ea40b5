using System.IO;
using Xunit;

namespace Backend.Tests.WebConfig
{
    public class WebConfigTests
    {
        internal const string Provider = "PX.MySql.MySqlDatabaseProvider, PX.MySql";

        internal static string Write(string folder, string connectionString, string backupFolder, string version)
        {
            var path = Path.Combine(folder, "web.config");
            File.WriteAllText(path, $@"<?xml version=""1.0"" encoding=""utf-8""?>
<configuration>
  <appSettings>
    <add key=""BackupFolder"" value=""{backupFolder}"" />
    <add key=""Version"" value=""{version}"" />
    <add key=""NodeJs:NodeJsPath"" value=""/opt/node"" />
    <add key=""NodeJs:NpmCachePath"" value=""/tmp/npm-cache"" />
    <add key=""NodeJs:NpmRegistry"" value="""" />
  </appSettings>
  <connectionStrings>
    <add name=""ProjectX"" connectionString=""{connectionString}"" />
  </connectionStrings>
  <px.core>
    <pxdatabase>
      <providers>
        <add name=""PXSqlDatabaseProvider"" type=""{Provider}"" companyID=""2"" secureCompanyID=""true"" />
      </providers>
    </pxdatabase>
  </px.core>
</configuration>");
            return path;
        }

        [Fact]
        public void ReadsTheValuesTheVerbsUse()
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            var path = Write(folder, "Server=localhost;Trust Server Certificate=True", "/backups", "26.200.0001");

            var config = new JALMEFEN.WebConfig.WebConfig(path);

            Assert.Equal("Server=localhost;TrustServerCertificate=True", config.ConnectionString);
            Assert.Equal(Provider, config.DBProvider);
            Assert.Equal("/backups", config.BackupFolder);
            Assert.Equal("26.200.0001", config.Version);
            Assert.Equal("/opt/node", config.NodeJsPath);
            Assert.Equal("/tmp/npm-cache", config.NpmCachePath);
            Assert.Equal("", config.NpmRegistry);
            Assert.Null(config.NodeTempPath);
            Assert.True(config.SecureCompany);
            Assert.False(config.IsRabbitMQConfigured);
        }
    }
}
