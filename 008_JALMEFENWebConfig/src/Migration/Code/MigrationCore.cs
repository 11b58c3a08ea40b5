using System.Linq;
using System.Text;
using System.Xml;
using JALMEFEN.WebConfig.Migration.Migrations;
using JALMEFEN.WebConfig.Tools;

namespace JALMEFEN.WebConfig.Migration.Code
{
    /// <summary>
    /// Runs every migration on the current document, oldest first, and saves it to its path.
    /// </summary>
    internal static class MigrationCore
    {
        internal static MigrationStatus RunMigration(WebMigrationOptions options)
        {
            var migrations = new WebConfigMigrationBase[]
            {
                new AppSettingsMigration(options),
                new AssembliesMigration(options)
            };

            // Runs by ImplementDate, not array order. The first failure returns at once, so
            // nothing is written to disk.
            foreach (var migration in migrations.OrderBy(m => m.ImplementDate))
            {
                if (!migration.Process())
                {
                    return MigrationStatus.Failed;
                }
            }

            // Only NodeJsPath is tested. NpmCachePath and NodeTempPath are written with whatever
            // value they hold.
            if (options.NodeJsPath != null)
            {
                SetAppSetting(options.Current, "NodeJs:NodeJsPath", options.NodeJsPath);
                SetAppSetting(options.Current, "NodeJs:NpmCachePath", options.NpmCachePath);
                SetAppSetting(options.Current, "NodeJs:NodeTempPath", options.NodeTempPath);
            }

            // UTF-8 without a byte order mark, with indented output.
            var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true };
            using (var writer = XmlWriter.Create(options.WebConfigPath, settings))
            {
                options.Current.Save(writer);
            }

            return MigrationStatus.Success;
        }

        private static void SetAppSetting(XmlDocument doc, string key, string value)
        {
            // Remove, then add, so an existing key ends up as one entry with the new value.
            if (XmlCommandWrapper.TryGetAppSettingValueByKey(doc, key, out _))
            {
                XmlCommandWrapper.RemoveAppSettingByKey(doc, key);
            }

            XmlCommandWrapper.AddApplicationSettings(doc, key, value);
        }
    }
}
