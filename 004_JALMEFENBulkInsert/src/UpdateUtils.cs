/*
 * Read-only lookup from hex colour strings to colour names.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace JALMEFEN.BulkInsert
{
	internal static class UpdateUtils
	{
		/// <summary>
		/// Keys are upper-case, and the default comparer is case-sensitive, so lower-case hex does
		/// not match. Several keys share one name, e.g. two map to "Green". The ReadOnlyDictionary
		/// wrapper stops callers from changing the entries.
		/// </summary>
		public static readonly IReadOnlyDictionary<string, string> ColorMigrationDictionary = new ReadOnlyDictionary<string, string>(new Dictionary<string, string>()
		{
			{ "#007F0E", "Green" },
			{ "#007ACC", "Blue" },
			{ "#FFD800", "Yellow" },
			{ "#D73B01", "Red" },
			{ "#28A745", "Green" },
			{ "#007BFF", "Blue" },
			{ "#FFC109", "Yellow" },
			{ "#DC3545", "Red" },
			{ "#6610F2", "Indigo" },
			{ "#6F42C1", "Purple" },
			{ "#E83E8C", "Pink" },
			{ "#FD7E14", "Orange" },
			{ "#20C997", "Teal" },
			{ "#868E96", "Gray" },
			{ "#343A40", "GrayDark" },
			{ "#007C09", "Primary" },
			{ "#17A2B8", "Info" },
			{ "#FFC107", "Warning" },
		});
	}
}
