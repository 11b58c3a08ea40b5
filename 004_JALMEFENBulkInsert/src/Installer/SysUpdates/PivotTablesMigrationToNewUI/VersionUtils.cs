/*
 * Reads a database point's primary data version as a System.Version and tests it against fixed
 * major/minor thresholds. GetVersion returns null when the point or its version is missing or
 * cannot be parsed.
 */
using JALMEFEN.Common;
using JALMEFEN.DbServices.Model;
using JALMEFEN.DbServices.Points.DbmsBase;
using System;

namespace JALMEFEN.BulkInsert.Installer.SysUpdates.PivotTablesMigrationToNewUI
{
	internal static class VersionUtils
	{
		public static Version GetVersion(this PointDbmsBase point)
		{
			var dataVersion = point?.getDataVersions().GetPrimaryVersion();
			if (dataVersion == null || !Version.TryParse(dataVersion.Version, out var version))
				return null;
			return version;
		}

		public static bool IsValrirex26r2_OrHigher(this Version valrirexVersion)
		{
			return IsValrirexHasSpecifiedVersionOrHigher(valrirexVersion, 26, 191);
		}

		public static bool IsValrirex25r2_OrHigher(this Version valrirexVersion)
		{
			return IsValrirexHasSpecifiedVersionOrHigher(valrirexVersion, 25, 191);
		}

		/// <summary>
		/// Only Major and Minor are compared. Against (25, 191): 26.0 is true because the major is
		/// higher, 25.190 is false and 25.191 is true. A null version is passed to CheckIfNull
		/// before any comparison.
		/// </summary>
		static bool IsValrirexHasSpecifiedVersionOrHigher(Version valrirexVersion, int majorVersion, int minorVersion)
		{
			if (valrirexVersion.CheckIfNull(nameof(valrirexVersion)).Major > majorVersion)
				return true;
			if (valrirexVersion.Major == majorVersion && valrirexVersion.Minor >= minorVersion)
				return true;
			return false;
		}
	}
}
