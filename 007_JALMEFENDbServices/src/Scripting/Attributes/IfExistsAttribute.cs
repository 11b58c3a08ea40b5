/*
 * Defines batch attributes that let a script step run only when a schema object exists or is
 * missing, or only when a table does or does not hold rows matching null tests. ReadParameters
 * fills the fields from attribute keys, meetsCondition checks them against the point's schema or
 * data, and CollectKvPairs writes them back as key/value pairs. The negated variants inherit
 * parsing and output and only invert meetsCondition.
 */
using JALMEFEN.DbServices.Points;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.Model.Entities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace JALMEFEN.DbServices.Scripting.Attributes
{
	/// <summary>
	/// Implements code to execute only if an object exists
	/// </summary>
	public class IfExistsAttribute : BatchAttributeBase, IChecksPointCondition
	{
		private static readonly string[] aliases = new string[] { "IfExists" };
		public override string[] Aliases { get { return aliases; } }

		public string Column;
		public string Index;
		public string Table;
		public bool? Nullable;

		public override void ReadParameters(List<KeyValuePair<string, string>> parameters)
		{
			foreach (var parameter in parameters)
			{
				if ("Table".Equals(parameter.Key, StringComparison.OrdinalIgnoreCase))
				{
					Table = parameter.Value.Trim('\"');
				}
				else if ("Column".Equals(parameter.Key, StringComparison.OrdinalIgnoreCase))
				{
					// A Column or Index key also sets Table from its dotted prefix, replacing an
					// earlier Table key.
					var names = parseTableAndColumn(parameter.Value.Trim('\"'));
					if (names.Item2 == null)
					{
						throw new ArgumentException("Did not recognize column in exression: " + parameter.Value);
					}
					Table = names.Item1;
					Column = names.Item2;
				}
				else if ("Index".Equals(parameter.Key, StringComparison.OrdinalIgnoreCase))
				{
					var names = parseTableAndColumn(parameter.Value.Trim('\"'));
					if (names.Item2 == null)
					{
						throw new ArgumentException("Did not recognize index in exression: " + parameter.Value);
					}
					Table = names.Item1;
					Index = names.Item2;
				}
				else if ("Nullable".Equals(parameter.Key, StringComparison.OrdinalIgnoreCase))
				{
					int intValue;
					bool boolValue;
					// Accepts true or false in any letter case, or an integer, where 0 means not
					// nullable and any other number, such as 2, means nullable.
					if (bool.TryParse(parameter.Value, out boolValue))
					{
						Nullable = boolValue;
					}
					else if (int.TryParse(parameter.Value, out intValue))
					{
						Nullable = (intValue != 0);
					}
					else
					{
						throw new ArgumentException("Did not recognize nullable requirement in expression: " + parameter.Value);
					}
				}
				else
				{
					throw new ArgumentException("Unknown attribute key: '" + parameter.Key + "'");
				}
			}// end check keys every parameter
		}// end method

		public virtual bool meetsCondition(PointDbmsBase point)
		{
			// check for existance of the entire table
			var table = point.Schema.GetTable(Table);
			if (table == null)
				return false;

			// check for index not found in table
			if (Index != null && table.Indices.All(ix => !ix.Name.Equals(Index, StringComparison.OrdinalIgnoreCase)))
				return false;

			if (Column != null)
			{
				var column = table.Columns.FirstOrDefault(ix => ix.Name.Equals(Column, StringComparison.OrdinalIgnoreCase));
				if (column == null)
					return false;

				// Nullability is compared only when a column is named, and only when a Nullable
				// key was given.
				if (Nullable != null && column.IsNullable != Nullable.Value)
					return false;
			}

			return true;
		}

		protected override IEnumerable<KeyValuePair<string, object>> CollectKvPairs()
		{
			// One target pair is written, with Column taking precedence over Index and Index over
			// Table. Nullable follows only with a column, which matches where meetsCondition uses
			// it.
			if (Column != null)
				yield return new KeyValuePair<string, object>("Column", Table + "." + Column);
			else if (Index != null)
				yield return new KeyValuePair<string, object>("Index", Table + "." + Index);
			else
				yield return new KeyValuePair<string, object>("Table", Table);

			if (Column != null && Nullable != null)
				yield return new KeyValuePair<string, object>("Nullable", Nullable.Value);
		}
	}// end class

	/// <summary>
	/// Implements code to execute only of an object does not exist
	/// </summary>
	public class IfNotExistsAttribute : IfExistsAttribute
	{
		private static readonly string[] aliases = new string[] { "IfNotExists", "If!Exists" };
		public override string[] Aliases { get { return aliases; } }

		public override bool meetsCondition(PointDbmsBase point)
		{
			// Negates the whole check, so an existing column with the wrong nullability also
			// counts as not existing.
			return !base.meetsCondition(point);
		}
	}// end class

	/// <summary>
	/// Implements code to execute only if a table has any rows matching a given condition 
	/// </summary>
	public class IfExistsSelectAttribute : BatchAttributeBase, IChecksPointCondition
	{
		private static readonly string[] aliases = new string[] { "IfExistsSelect", "IfHasData" };
		public override string[] Aliases { get { return aliases; } }

		/// <summary>
		/// Starts as Yaql.trueCondition. Each WhereIsNull or WhereIsNotNull key ANDs another test
		/// onto it in reading order.
		/// </summary>
		public QueryObjectModel.YaqlCondition Condition = QueryObjectModel.Yaql.trueCondition;
		public string Table;

		public override void ReadParameters(List<KeyValuePair<string, string>> parameters)
		{
			foreach (var parameter in parameters)
			{
				// The quote-trimmed value serves as the table name for From and as the column name
				// for the null tests.
				string name = parameter.Value.Trim('\"');
				if ("From".Equals(parameter.Key, StringComparison.OrdinalIgnoreCase))
				{
					Table = name;
				}
				else if ("WHERE".Equals(parameter.Key, StringComparison.OrdinalIgnoreCase))
				{
					throw new ArgumentException("'Where' parsing not implemented yet");
				}
				else if ("WhereIsNull".Equals(parameter.Key, StringComparison.OrdinalIgnoreCase))
				{
					Condition = QueryObjectModel.Yaql.and(Condition, QueryObjectModel.Yaql.isNull(QueryObjectModel.Yaql.column(name)));
				}
				else if ("WhereIsNotNull".Equals(parameter.Key, StringComparison.OrdinalIgnoreCase))
				{
					Condition = QueryObjectModel.Yaql.and(Condition, QueryObjectModel.Yaql.isNotNull(QueryObjectModel.Yaql.column(name)));
				}
				else
				{
					throw new ArgumentException("Unknown attribute key: '" + parameter.Key + "'");
				}
			}// end foreach parameter

		}// end method

		public virtual bool meetsCondition(PointDbmsBase point)
		{
			// The table name and the combined condition go to the point, which decides whether any
			// row matches.
			return point.tableHasAnyData(Table, Condition);
		}

		protected override IEnumerable<KeyValuePair<string, object>> CollectKvPairs()
		{
			yield return new KeyValuePair<string, object>("From", Table);

            foreach (var item in CollectKvPairsChain(Condition))
            {
                yield return item;
            }
		}

        /// <summary>
        /// Walks the condition tree depth first, First before Second, so a left-nested chain of AND
        /// nodes yields its pairs in the order the keys were read.
        /// </summary>
        private IEnumerable<KeyValuePair<string, object>> CollectKvPairsChain(QueryObjectModel.YaqlCondition condition)
        {
            var scalarCondition = condition as QueryObjectModel.ConditionOnScalar;
            var conditionPair = condition as QueryObjectModel.ConditionOnConditions;
           

            // ConditionOnConditions nodes only pass the walk through, and their op code is not
            // written.
            if(conditionPair != null)
            {
                foreach (var item in CollectKvPairsChain(conditionPair.First))
                {
                    yield return item;
                }

                foreach (var item in CollectKvPairsChain(conditionPair.Second))
                {
                    yield return item;
                }

            }
            else if(scalarCondition != null)
            {
                // Only IsNull and IsNotNull tests on a column produce pairs. Other op codes
                // produce none, so they are dropped on write-back.
                var name = (scalarCondition.First as QueryObjectModel.YaqlColumn).Name;
                if (scalarCondition.opCode == QueryObjectModel.ConditionOnScalar.OpCode.IsNull)
                    yield return new KeyValuePair<string, object>("WhereIsNull", name);
                else if (scalarCondition.opCode == QueryObjectModel.ConditionOnScalar.OpCode.IsNotNull)
                    yield return new KeyValuePair<string, object>("WhereIsNotNull", name);
            }
        }


    }// end class

	/// <summary>
	/// Implements code to execute only if a table does not have any rows matching a given condition 
	/// </summary>
	public class IfNotExistsSelectAttribute : IfExistsSelectAttribute
	{
		private static readonly string[] aliases = new string[] { "IfNotExistsSelect", "IfHasNoData", "If!ExistsSelect", "If!HasData" };
		public override string[] Aliases { get { return aliases; } }

		public override bool meetsCondition(PointDbmsBase point)
		{
			// True when the point reports no matching row for the table and condition.
			return !base.meetsCondition(point);
		}
	}// end class
}// end namespace
