using System;
using System.Collections.Generic;
using System.Linq;

namespace JALMEFEN.DbServices.Model
{
	public static class IEnumerableExtensions
	{
		/// <summary>
		/// Each lookup returns the first match or null when none exists.
		/// </summary>
		public static DataVersion GetPrimaryVersion(this IEnumerable<DataVersion> versions)
		{
			return versions.FirstOrDefault(v => v.ComponentType == ComponentType.Primary);
		}

		public static DataVersion GetSecondaryVersion(this IEnumerable<DataVersion> versions)
		{
			return versions.FirstOrDefault(v => v.ComponentType == ComponentType.Secondary);
		}

		public static DataVersion GetPriorityVersion(this IEnumerable<DataVersion> versions)
		{
			// The secondary version has a higher priority
			return GetSecondaryVersion(versions) ?? GetPrimaryVersion(versions);
		}

		public static DataVersion GetVersionOfType(this IEnumerable<DataVersion> versions, ComponentType type)
		{
			return versions.FirstOrDefault(v => v.ComponentType == type);
		}
	}

	public class DataVersion
	{
		public ComponentType ComponentType;

		// This is 'ComponentName' in DB terms
		public string ComponentName;

		// Version - note empty initial version is never allowed
		// This is 'Version' in DB terms.
		public string Version = "0.0.0.0";

		/// <summary>
		/// Sum of the version's character codes, not a cryptographic hash; a blank version gives 0.
		/// </summary>
		public int Hash
		{
			get
			{
				if (!String.IsNullOrWhiteSpace(Version))
				{
					return Version.Sum(c => c);
				}

				return 0;
			}
		}

		// is our recorded hash incorrect
		public bool IncorrectHash
		{
			get
			{
				return (Version.Sum(c => c) != Hash);
			}
		}

		/// <summary>
		/// Equality uses only the component name, case-insensitively; GetHashCode is overridden
		/// to match.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj == null || obj.GetType() != GetType())
				return false;

			DataVersion other = (DataVersion)obj;

			return string.Compare(ComponentName, other.ComponentName, true) == 0;
		}

		public override int GetHashCode()
		{
			return ComponentName == null ? 0 : StringComparer.CurrentCultureIgnoreCase.GetHashCode(ComponentName);
		}

		public override string ToString()
		{
			return String.Format("DataVersion: {0} of {1} - {2}", Version, ComponentType, ComponentName);
		}
	}
}
