/*
 * Builds update commands for attribute data in a DBMS point; the commands are returned to the
 * caller rather than executed here. ConvertDateTimeToInvariant reads date-time attribute answers
 * and parses each value, first in the exact invariant format, then in the company's cultures from
 * GetLocales, then in the invariant culture. It emits one update for each value whose invariant
 * text differs, followed by a flag update on AppSchema. SortAttributesBySortOrder rebuilds the
 * List column of every selector attribute from its detail rows, ordered by SortOrder.
 */
using JALMEFEN.DbServices.Commands;
using JALMEFEN.DbServices.Commands.Data;
using JALMEFEN.DbServices.Model;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.QueryObjectModel;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace JALMEFEN.BulkInsert.Installer.AppUpdates
{
	public static class AttributesFields
	{
		/// <summary>
		/// The query results are fully consumed inside this method, so all reads happen at call
		/// time and the returned list is complete.
		/// </summary>
		public static IEnumerable<CommandBase> ConvertDateTimeToInvariant(PointDbmsBase point)
		{
			// determine company' locales for formatting the DateTime
			Dictionary<int, List<CultureInfo>> localesByCompany = GetLocales(point);

			// query all CSAnswers table rows which relate to CSAttributes with ControlType = 5 (date and time)
			YaqlSchemaTable schemaTable = Yaql.schemaTable("CSAnswers", "ans");
			// The join also matches CompanyID, so each answer is checked against its own company's
			// attribute definition.
			YaqlTableQuery query = new YaqlTableQuery(schemaTable, Yaql.innerJoin(Yaql.schemaTable("CSAttribute", "attr"), Yaql.and(Yaql.eq(Yaql.column("AttributeID", "ans"), Yaql.column("AttributeID", "attr")), Yaql.eq(Yaql.column("CompanyID", "ans"), Yaql.column("CompanyID", "attr")))))
			{
				Condition = Yaql.eq(Yaql.column("ControlType", "attr"), (int)ControlType.DateTime)
			};
			// Only answer columns are selected. The code reads row[0] as CompanyID, row[1] as
			// EntityType, row[2] as EntityID, row[3] as AttributeID and row[4] as Value.
			query.Columns.Add(new YaqlScalarAlilased(Yaql.columnWildCard("ans")));

			IEnumerable<object[]> result = point.selectTable(query, point.Schema.GetTable("CSAnswers").Columns);

			List<CommandBase> resultCommands = new List<CommandBase>();

			// ensure that all attribute values are dates in invariant format and convert them if needed
			foreach (object[] row in result)
			{
				string currentValue = (string)row[4];
				if (currentValue == null)
					continue;

				int compId = (int)row[0];
				// The exact target format is tried first, so a value already in invariant form is
				// never reinterpreted through a company locale.
				bool parsed = DateTime.TryParseExact(currentValue, "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dt);
				// Cultures are tried in list order, and the first one that parses wins. For
				// example, "03/04/2020 10:00" gives March 4 under en-US and April 3 under fr-FR,
				// depending on which of these comes first in the list.
				if (!parsed && localesByCompany.TryGetValue(compId, out List<CultureInfo> cultures))
				{
					foreach (var cult in cultures)
					{
						parsed = DateTime.TryParse(currentValue, cult, DateTimeStyles.None, out dt);
						if (parsed)
							break;
					}
				}

				// This fallback covers companies that have no readable locale and values that none
				// of their cultures could parse.
				if (!parsed)
					parsed = DateTime.TryParse(currentValue, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt);

				// Values that cannot be parsed are left as they are, and no command is emitted for
				// them.
				if (!parsed)
					continue;

				// For example, 4 March 2020 10:00 becomes "2020-03-04 10:00:00.000".
				string convertedValue = dt.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);

				if (currentValue == convertedValue)
					continue;

				// The update targets the single answer by company, entity type, entity id and
				// attribute.
				CmdUpdate cmdUpdate = new CmdUpdate(schemaTable)
				{
					Condition = Yaql.and(Yaql.eq(Yaql.column("CompanyID", "ans"), Yaql.constant(compId)), Yaql.and(Yaql.and(Yaql.eq(Yaql.column("EntityType", "ans"), Yaql.constant(row[1])), Yaql.eq(Yaql.column("EntityID", "ans"), Yaql.constant(row[2]))), Yaql.eq(Yaql.column("AttributeID", "ans"), row[3])))
				};
				cmdUpdate.set("Value", Yaql.constant(convertedValue));

				resultCommands.Add(cmdUpdate);
			}

			// Flag attributes as converted
			CmdUpdate cmdUpdateSchema = new CmdUpdate("AppSchema", "AppSchema");
			// The flag update is added last and is emitted even when no value needed converting.
			cmdUpdateSchema.set("DateTimeAttributesInvariant", Yaql.constant(1));
			resultCommands.Add(cmdUpdateSchema);

			return resultCommands;
		}

		/// <summary>
		/// Maps each company id to its cultures: first those from its own Locale rows, then those
		/// of its parents as listed by GetParentsListForCompany. Companies with no Locale rows get
		/// no entry.
		/// </summary>
		public static Dictionary<int, List<CultureInfo>> GetLocales(PointDbmsBase point)
		{
			// Snapshot companies are left out of the hierarchy, so any locales they have are not
			// extended with parent cultures.
			var companies = point.getCompanies(true).Where(c => !c.IsSnapshot).ToList();
			Dictionary<int, List<int>> hierarchy = companies.ToDictionary(c => c.Id, c => CompanyHeader.GetParentsListForCompany(c.Id, companies));

			YaqlTableQuery queryForLocales = new YaqlTableQuery(Yaql.schemaTable("Locale"));
			queryForLocales.Columns.Add(new YaqlScalarAlilased(Yaql.column("CompanyID")));
			queryForLocales.Columns.Add(new YaqlScalarAlilased(Yaql.column("LocaleName")));

			List<TableColumn> localeProjection = point.Schema.GetTable("Locale").Columns.Where(col => col.Name.Equals("CompanyID", StringComparison.OrdinalIgnoreCase) || col.Name.Equals("LocaleName", StringComparison.OrdinalIgnoreCase)).ToList();

			var localeTable = point.selectTable(queryForLocales, localeProjection);
			List<Tuple<int, CultureInfo>> cultures = new List<Tuple<int, CultureInfo>>();
			foreach (object[] locRow in localeTable)
			{
				int compId = (int)locRow[0];
				string locale = (string)locRow[1];
				// Locale names that CultureInfo does not recognise are skipped.
				try
				{
					CultureInfo cult = CultureInfo.GetCultureInfo(locale);
					cultures.Add(new Tuple<int, CultureInfo>(compId, cult));
				}
				catch (CultureNotFoundException)
				{
					// ignore
				}
			}

			var localesByCompany = cultures
				.GroupBy(t => t.Item1, t => t.Item2)
				.ToDictionary(g => g.Key, g => g.ToList());

			// The lists are extended in place, so a parent's list may already contain that
			// parent's own ancestors' cultures when it is appended; repeated cultures only mean a
			// parse is retried.
			foreach (var pair in localesByCompany)
			{
				if (hierarchy.TryGetValue(pair.Key, out List<int> parents))
				{
					foreach (int parentId in parents)
					{
						if (localesByCompany.TryGetValue(parentId, out List<CultureInfo> parentCult))
							pair.Value.AddRange(parentCult);
					}
				}
			}

			return localesByCompany;
		}

		public static IEnumerable<CommandBase> SortAttributesBySortOrder(PointDbmsBase point)
		{
			YaqlSchemaTable attrTable = Yaql.schemaTable("CSAttribute", "attr");

			YaqlTableQuery query = new YaqlTableQuery(Yaql.schemaTable("CSAttributeDetail", "detail"),
				Yaql.innerJoin(attrTable,
					Yaql.and(Yaql.eq(Yaql.column("AttributeID", "detail"), Yaql.column("AttributeID", "attr")),
							 Yaql.eq(Yaql.column("CompanyID", "detail"), Yaql.column("CompanyID", "attr"))))
			)
			{
				// Only attributes whose ControlType is Selector are rebuilt.
				Condition = Yaql.eq(Yaql.column("ControlType", "attr"), (int)ControlType.Selector)
			};
			// Only detail columns are selected. The loop reads row[0] as company, row[1] as
			// attribute, row[2] as value and row[3] as description.
			query.Columns.Add(new YaqlScalarAlilased(Yaql.columnWildCard("detail")));

			// The ordering groups rows by attribute so the loop below can flush one attribute
			// whenever the key changes. Ordering by CompanyID first keeps each (company, attribute)
			// key's rows together.
			query.OrderBy.Add(new YaqlOrderByScalar { Scalar = Yaql.column("CompanyID", "attr"), IsAsc = true });
			query.OrderBy.Add(new YaqlOrderByScalar { Scalar = Yaql.column("AttributeID", "attr"), IsAsc = true });
			query.OrderBy.Add(new YaqlOrderByScalar { Scalar = Yaql.column("SortOrder", "detail"), IsAsc = true });

			// The loop below depends on the ORDER BY above being kept, since a key seen again
			// later would start a second update for the same attribute.
			var queryResult = point.selectTable(query, point.Schema.GetTable("CSAttributeDetail").Columns, new SqlGenerationOptions { ParenthesisAroundQuery = false });

			List<CommandBase> resultCommands = new List<CommandBase>();
			// each row represents one selection option for selector with ControlType = ControlType.Selector
			Func<Tuple<int, string>, YaqlScalar, CmdUpdate> updateBuilder = (key, scalar) => {
				// Builds the update for one (company, attribute) key, setting List to the given
				// concatenation.
				CmdUpdate cmdUpdate = new CmdUpdate(attrTable)
				{
					Condition = Yaql.and(Yaql.eq(Yaql.column("CompanyID", "attr"), Yaql.constant(key.Item1)), Yaql.eq(Yaql.column("AttributeID", "attr"), key.Item2))
				};
				cmdUpdate.set("List", scalar);
				return cmdUpdate;
			};

			List<YaqlScalar> concatItems = new List<YaqlScalar>();
			Tuple<int, string> prevAttribute = null;
			foreach (object[] row in queryResult)
			{
				int comp = (int)row[0];
				string attribute = (string)row[1];
				string value = (string)row[2];
				string description = (string)row[3];
				// Tuple equality compares both items by value, so consecutive rows of the same
				// attribute compare equal.
				Tuple<int, string> currentAttribute = new Tuple<int, string>(comp, attribute);
				// On the first row prevAttribute is null, so this branch runs but flushes nothing,
				// because concatItems is still empty.
				if (!currentAttribute.Equals(prevAttribute))
				{
					if (concatItems.Count > 0) // collect previous attribute values
					{
						resultCommands.Add(updateBuilder(prevAttribute, Yaql.concat(concatItems.ToArray())));
					}

					prevAttribute = currentAttribute;
					concatItems.Clear();
				}

				// Each option contributes four parts. For example, options (A, "Alpha") and (B,
				// "Beta") produce A, char(0), Alpha, char(9), B, char(0), Beta, char(9), including
				// the trailing char(9).
				concatItems.Add(Yaql.constant(value));	// Value (any ASCII printable)
				concatItems.Add(Yaql.raw("char(0)"));	// Delimiter (char(0))
				concatItems.Add(Yaql.constant(description));	// Description (utf8 printable)
				concatItems.Add(Yaql.raw("char(9)"));	// Serarator (char(9))
			}

			// This flushes the final group; if the query returns no rows, no commands are
			// produced.
			if (concatItems.Count > 0) // collect last attribute values
			{
				resultCommands.Add(updateBuilder(prevAttribute, Yaql.concat(concatItems.ToArray())));
			}

			return resultCommands;
		}
	}
}
