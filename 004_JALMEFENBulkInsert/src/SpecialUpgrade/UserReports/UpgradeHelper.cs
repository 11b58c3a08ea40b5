/*
 * Upgrades stored user report XML through every UserReportUpgrader implementation found by
 * reflection across loaded assemblies. The highest MaxVersionToUpgradeFrom among them serves as
 * the current report version. A report below it runs each upgrader whose own limit it is under,
 * and if anything changed, the report is stamped with that version. UpgradeDuringDbMaintenance
 * applies this to every UserReport row and lazily yields one update command per changed report.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;

using JALMEFEN.BulkInsert.Tools;
using JALMEFEN.BulkInsert.SpecialUpgrade.Formula;

using JALMEFEN.Common.Parser;
using JALMEFEN.Common.Parser.Visitors;
using JALMEFEN.Common.Extensions;

using JALMEFEN.DbServices.Commands;
using JALMEFEN.DbServices.Commands.Data;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.QueryObjectModel;
using JALMEFEN.DbServices.Utils;

#nullable enable


namespace JALMEFEN.BulkInsert.SpecialUpgrade.UserReports
{
	public class UpgradeHelper
	{
		/// <summary>
		/// Item1 is the highest MaxVersionToUpgradeFrom and Item2 is the list of upgrader types.
		/// With PublicationOnly, concurrent first callers may each run the scan, and the first
		/// result to finish is kept.
		/// </summary>
		public static Lazy<Tuple<int, List<Type>>> ClassesThatUpdateReports = new Lazy<Tuple<int, List<Type>>>(CollectAllClassesToUpdateEntities, System.Threading.LazyThreadSafetyMode.PublicationOnly);

		public static bool Upgrade(XElement report)
		{
			// A missing or empty version attribute counts as 20160701; a non-numeric one makes
			// int.Parse throw FormatException.
			int reportOriginalVersion = string.IsNullOrEmpty(report.GetAttributeValue("version")) ? 20160701 : int.Parse(report.GetAttributeValue("version")!);

			if (reportOriginalVersion >= ClassesThatUpdateReports.Value.Item1)
			{
				return false;
			}

			bool entityUpgraded = false;

			foreach (Type type in ClassesThatUpdateReports.Value.Item2)
			{
				UserReportUpgrader upgraderInstance = (UserReportUpgrader)Activator.CreateInstance(type);

				// The && skips Upgrade for upgraders the report is already past. For example, a
				// report at 20190101 runs VendorWorkflow (limit 20201103), while one at 20201103
				// does not.
				if (reportOriginalVersion < upgraderInstance.MaxVersionToUpgradeFrom && upgraderInstance.Upgrade(report))
				{
					entityUpgraded = true;
				}
			}

			if (entityUpgraded)
			{
				// The stamp uses the overall maximum, so the check above skips this report until
				// an upgrader with a higher limit appears.
				report.SetAttributeValue("version", ClassesThatUpdateReports.Value.Item1.ToString());
			}

			return entityUpgraded;
		}

		private static Tuple<int, List<Type>> CollectAllClassesToUpdateEntities()
		{
			List<Type> upgraders = new List<Type>();
			int maxVersionToUpgradeFrom = 0;

			IEnumerable<Type> definedTypes = ReflectionUtils.EnumarateImplementationsAcrossAllLoadedAssemblies(typeof(UserReportUpgrader));

			foreach (Type type in definedTypes)
			{
				try
				{
					// A type that cannot be created or cast is swallowed by the catch and left out
					// of the list, because Add runs only after creation succeeds.
					UserReportUpgrader instance = (UserReportUpgrader)Activator.CreateInstance(type);
					upgraders.Add(type);

					if (maxVersionToUpgradeFrom < instance.MaxVersionToUpgradeFrom)
					{
						maxVersionToUpgradeFrom = instance.MaxVersionToUpgradeFrom;
					}
				}
				catch (System.Exception) { }
			}

			return Tuple.Create(maxVersionToUpgradeFrom, upgraders);
		}

		public static IEnumerable<CommandBase> UpgradeDuringDbMaintenance(PointDbmsBase point)
		{
			IEnumerable<object[]> rows = point
				.GetTable("UserReport", FileMode.Open)
				.ReadRows(Yaql.trueCondition, null, Yaql.column("CompanyID"), Yaql.column("ReportFileName"), Yaql.column("Version"), Yaql.column("Xml"));

			// One builder serves every report. It is cleared only after the command has taken its
			// text through writer.ToString(); otherwise the next document would be appended to the
			// previous one.
			var resultBuilder = new StringBuilder();

			foreach (object[] row in rows)
			{
				var commandKey = new ReportKey() { CompanyID = (int)row[0], ReportFileName = (string)row[1], Version = (int)row[2] };

				var xmlString = (string)row[3];
				// Null or whitespace Xml is skipped rather than parsed.
				if (!string.IsNullOrWhiteSpace(xmlString))
				{
					var doc = XDocument.Parse(xmlString);
					if (Upgrade(doc.Root))
					{
						using (TextWriter writer = new Utf8StringWriter(resultBuilder, CultureInfo.InvariantCulture))
						{
							doc.Save(writer);
							var cmd = new CmdUpdate("UserReport")
							{
								Condition = commandKey.toCondition()
							}
							.set("Xml", Yaql.constant(writer.ToString(), SqlDbType.Variant));
							resultBuilder.Clear();
							yield return cmd;
						}
					}
				}
			}
		}

		internal struct ReportKey
		{
			public int CompanyID;
			public string? ReportFileName;
			public int Version;

			public YaqlCondition toCondition()
			{
				return Yaql.and(Yaql.and(Yaql.eq(Yaql.column("CompanyID"), CompanyID), Yaql.eq(Yaql.column("Version"), Version)), Yaql.eq(Yaql.column("ReportFileName"), ReportFileName));
			}
		}
	}
}
