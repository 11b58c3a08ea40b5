using System.Xml;
using JALMEFEN.WebConfig.Migration.Options;

namespace JALMEFEN.WebConfig.Migration.Code
{
    /// <summary>
    /// The documents a migration works on: the file as it stands on disk (old), the document being
    /// written (current) and the template that current started from (default).
    /// </summary>
    public class WebMigrationOptions : MigrationOptions
    {
        public WebMigrationOptions(string webConfigPath, XmlDocument current)
        {
            WebConfigPath = webConfigPath;
            Current = current;
            Old = new XmlDocument();
            Old.Load(webConfigPath);
            Default = (XmlDocument)current.Clone();
        }

        public string WebConfigPath { get; }

        public XmlDocument Old { get; }

        public XmlDocument Current { get; }

        public XmlDocument Default { get; }
    }
}
