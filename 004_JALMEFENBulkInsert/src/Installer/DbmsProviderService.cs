/*
 * Describes one database platform and the settings installation needs for it, and builds the
 * matching install provider by reflection. The constructor fills the platform defaults. The stored
 * installer class name is resolved to a type on the first GetInstallProvider call and cached for
 * later calls. Instances compare and hash by name, ignoring case, so two services with names
 * differing only in case act as the same dictionary key.
 */
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.Scripting;
using System;
using System.Linq;
using System.Reflection;

namespace JALMEFEN.BulkInsert.Installer
{
    public class DbmsProviderService
    {
        /// <summary>
        /// Holds the installer type resolved from installerClassName on first use; once set, later
        /// changes to installerClassName are not picked up.
        /// </summary>
        private Type _tInstaller;

        protected bool Equals(DbmsProviderService other)
        {
            return String.Equals(name, other.name, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            if (name == null) return 0;
            // Lower-casing before hashing keeps the hash consistent with the case-insensitive
            // Equals, so "Foo" and "FOO" land in the same bucket.
            return name.ToLowerInvariant().GetHashCode();
        }

        public DbmsProviderService(string name, DbmsPlatform platform)
        {
            this.name = name;
            this.platform = platform;
            setupDefaults(platform);
            DisplayName = name;
        }

        private void setupDefaults(DbmsPlatform platform)
        {
            // Architecture bits are cleared first so any architecture variant of a platform
            // reaches its case; a platform matching no case leaves localhost, canUseSSPI and both
            // class names at their default values.
            switch (platform & ~DbmsPlatform.ArchMask)
            {
                case DbmsPlatform.SqlServerAnyVersion:
                    localhost = "(local)";
                    canUseSSPI = true;
                    pxDataProviderFullClassName = "JALMEFEN.Data.PXSqlDatabaseProvider, JALMEFEN.Data";
                    installerClassName = "JALMEFEN.BulkInsert.Installer.MSSqlInstallProvider, JALMEFEN.BulkInsert";
                    break;
                case DbmsPlatform.MySqlAnyVersion:
                    localhost = "localhost";
                    canUseSSPI = false;
                    pxDataProviderFullClassName = "JALMEFEN.MySql.MySqlDatabaseProvider, JALMEFEN.MySql";
                    installerClassName = "JALMEFEN.BulkInsert.Installer.MySqlInstallProvider, JALMEFEN.BulkInsert";
                    break;
                case DbmsPlatform.PgSqlAnyVersion:
                    localhost = "localhost";
                    canUseSSPI = true;
                    pxDataProviderFullClassName = "JALMEFEN.PgSql.PgSqlDatabaseProvider, JALMEFEN.PgSql";
                    installerClassName = "JALMEFEN.BulkInsert.Installer.PgSqlInstallProvider, JALMEFEN.BulkInsert";
                    break;
            }
        }

        public string name
        {
            get;
            private set;
        }
        public string localhost
        {
            get;
            set;
        }
        public string installerClassName
        {
            get;
            set;
        }
        public string pxDataProviderFullClassName
        {
            get;
            set;
        }

        public bool canUseSSPI
        {
            get;
            set;
        }
        public string DisplayName
        {
            get;
            set;
        }

        public DbmsPlatform platform
        {
            get;
            private set;
        }

        public BaseInstallProvider GetInstallProvider(
            ConnectionDefinition connectionDefinition,
            IExecutionObserver observer = null)
        {
            if (_tInstaller == null)
            {
                // Type.GetType needs an assembly-qualified name like the "Type, Assembly" strings
                // set in setupDefaults, and returns null when the type cannot be found.
                _tInstaller = Type.GetType(installerClassName);
            }
            var installerConstructor = _tInstaller.GetConstructors();
            // Only the parameter count is checked here. Activator.CreateInstance then picks the
            // constructor that accepts the connection and the observer. The "as" cast gives null
            // if the created object is not a BaseInstallProvider.
            if (installerConstructor.Select(ctor => ctor.GetParameters()).Any(paramz => paramz.Length == 2))
            {
                return Activator.CreateInstance(_tInstaller, new object[] { connectionDefinition, observer })
                    as BaseInstallProvider;
            }
            throw new InvalidOperationException("No install provider created for service: " + name);
        }

        public BaseInstallProvider GetInstallProvider(PointDbmsBase point, IExecutionObserver observer = null)
        {
            if (_tInstaller == null)
            {
                _tInstaller = Type.GetType(installerClassName);
            }
            // Instead of a constructor, this calls the installer type's public static fromPoint
            // method with the point and the observer.
            return (BaseInstallProvider)_tInstaller.GetMethod("fromPoint", BindingFlags.Static | BindingFlags.Public)
                .Invoke(null, new object[] { point, observer });
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            // Requires the exact same runtime type, so a subclass instance never equals a
            // base-class instance, even with the same name.
            return ReferenceEquals(this, obj) || obj.GetType() == GetType() && Equals((DbmsProviderService)obj);
        }

        public override string ToString()
        {
            return DisplayName;
        }
    }
}
