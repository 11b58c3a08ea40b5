using System.Xml;

namespace JALMEFEN.WebConfig.Migration.Code
{
    /// <summary>
    /// One step of a Web.config migration; steps run in the order of their ImplementDate (yyyymmdd).
    /// </summary>
    internal abstract class WebConfigMigrationBase
    {
        protected XmlDocument _old;
        protected XmlDocument _current;
        protected XmlDocument _default;

        internal WebConfigMigrationBase(WebMigrationOptions options)
        {
            _old = options.Old;
            _current = options.Current;
            _default = options.Default;
        }

        internal abstract int ImplementDate { get; }

        internal abstract bool Process();
    }
}
