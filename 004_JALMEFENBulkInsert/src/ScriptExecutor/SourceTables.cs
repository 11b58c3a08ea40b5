using JALMEFEN.DbServices.Model.Schema;
using JALMEFEN.DbServices.QueryObjectModel;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using System;
using System.Collections.Generic;
using System.Linq;

namespace JALMEFEN.BulkInsert.ScriptExecutor
{
	public class SourceTables
	{

		public readonly string targetTableAlias;
		public YaqlTable firstTable { get; private set; }

		private readonly List<YaqlTable> tableAliases = new List<YaqlTable>();
		public readonly List<YaqlJoin> joins = new List<YaqlJoin>();

		public SourceTables(ToYaql yaql, IEnumerable<TableReference> fromClauses, SchemaObjectName targetTable = null)
		{
			// Only the last identifier is kept, so a name like db.dbo.Orders becomes Orders and
			// schema or database prefixes are dropped.
			targetTableAlias = targetTable == null ? null : targetTable.Identifiers.Last().Value;
			// This placeholder is kept only when there is no FROM source; otherwise it is replaced
			// at the end of the constructor.
			firstTable = targetTableAlias == null ? null : new YaqlSchemaTable(targetTableAlias, null);
			bool atLeastOneSource = false;
			if (fromClauses != null)
			{
				foreach (TableReference ts in fromClauses)
				{
					atLeastOneSource = true;
					// Passed by ref so that, with no target table, the first named table seen
					// becomes the target name for the rest of the walk.
					addSingleTableSource(yaql, ts, ref targetTableAlias);
				}
			}
			// With no FROM sources the target table alone is the source; with neither, there is
			// nothing to query.
			if (!atLeastOneSource)
			{
				if (firstTable != null)
				{
					tableAliases.Add(firstTable);
					//firstTable remains correct since no joins are added

				}
				else
				{
					throw new InvalidOperationException("No target table or FROM clauses in table source");
				}
			}
			else if (targetTableAlias != null && tableAliases.All(ta => !targetTableAlias.Equals(ta.Alias, StringComparison.OrdinalIgnoreCase)))
			{
				//somehow the alias for the insert table isn't in the from source
				//this could be caused by crazy sql, but also are valid use cases
				//(like inserting into a schema table)
				//however, we must add a join so that the variables get declared
				//special case if alias is a table name

				//is it possible the target table was already added to the sources with "as"?
				YaqlTable found = tableAliases.FirstOrDefault(a => a is YaqlSchemaTable && ((YaqlSchemaTable)a).Name.Equals(targetTableAlias, StringComparison.OrdinalIgnoreCase));
				if (found != null)
				{
					// The target was listed under another alias, so later lookups use that alias
					// instead of adding a second copy.
					targetTableAlias = found.Alias;
				}
				else
				{
					// An inner join on an always-true condition brings the target into scope so
					// its variables get declared, without filtering any rows.
					joins.Add(Yaql.join(targetTableAlias, Yaql.trueCondition, YaqlJoinType.IN));
				}
			}
			//set first table to the one that was just added, most cases will have been the first since joins are appended to the join collection, outer join is the exception  
			firstTable = tableAliases.FirstOrDefault();
		}


		private void addSingleTableSource(ToYaql yaql, TableReference ts, ref string targetTableName)
		{
			if (ts is NamedTableReference named)
			{
				YaqlSchemaTable t = new YaqlSchemaTable(named.SchemaObject.Identifiers.Last().Value, named.Alias?.Value);
				tableAliases.Add(t);
				//this is a strange case, but if the insert doesn't have a real table yet then it would be the first table
				if (targetTableName == null) targetTableName = t.Name;
			}
			else if (ts is QualifiedJoin qj)
			{
				// Both sides are walked before this join is recorded, so nested joins land in the
				// joins list inner first, in left-to-right order.
				addSingleTableSource(yaql, qj.FirstTableReference, ref targetTableName);
				addSingleTableSource(yaql, qj.SecondTableReference, ref targetTableName);

				YaqlTable joinedTable = getJoinedTable(targetTableName);
				if (joinedTable == null) throw new NullReferenceException(); //all paths in getJoinedTable return!
				YaqlJoinCommon yjc = new YaqlJoinCommon(joinedTable)
				{
					Condition = yaql.ToYaqlCondition(qj.SearchCondition),
					Join = yaqlJoinTypeFromSqlJoinType(qj) //other bits are the same as far as I can tell
				};
				joins.Add(yjc);
			}
			else if (ts is UnqualifiedJoin uj)
			{
				addSingleTableSource(yaql, uj.FirstTableReference, ref targetTableName);
				addSingleTableSource(yaql, uj.SecondTableReference, ref targetTableName);

				YaqlTable joinedTable = getJoinedTable(targetTableName);
				// Only CROSS APPLY maps to a model join; OUTER APPLY and other kinds are rejected.
				if (uj.UnqualifiedJoinType != UnqualifiedJoinType.CrossApply) throw new CantEvaluateNodeException(ts, "Unqualified join has unsupported join type: " + uj.UnqualifiedJoinType);
				if (joinedTable == null) throw new NullReferenceException(); //all paths in getJoinedTable return!
				YaqlJoinCommon yjc = new YaqlJoinCommon(joinedTable)
				{
					Condition = null,
					Join = YaqlJoinType.CROSS //other bits are the same as far as I can tell
				};
				joins.Add(yjc);

			}
			else if (ts is QueryDerivedTable qdt)
			{
				// A subquery becomes a source under its own alias and never sets the target name.
				tableAliases.Add(yaql.ToSubquery(qdt.QueryExpression, qdt.Alias));
			}
			else
				throw new CantEvaluateNodeException(ts, "Exists query has a " + ts.GetType().Name);
		}


		/// <summary>
		/// Always returns the most recently added source, which after walking both sides is the
		/// right-hand table. Throws if no source has been added yet.
		/// </summary>
		private YaqlTable getJoinedTable(string targetTableName)
		{
			//find this name in sources, must be last
			//or if it's missing, the thing to the left of the join
			//in some cases synonyms are used so search the list
			//find the highest scored match, >0 if we find anything

			int foundScore = 0;
			if (targetTableName != null)
			{
				// Scans from the newest source back. A match on the alias (10) outranks a bare
				// table name with no alias (5), which outranks a table name under some alias (3).
				for (int i = tableAliases.Count - 1; i >= 0; i--)
				{
					YaqlTable t = tableAliases[i];
					YaqlSchemaTable st = t as YaqlSchemaTable;
					//maybe alias
					if (foundScore <= 3 && st != null && st.Name == targetTableName)
					{
						foundScore = 3;
					}
					//maybe schema with no alias
					if (foundScore < 5 && st != null && st.Name == targetTableName && string.IsNullOrEmpty(st.Alias))
					{
						foundScore = 5;
					}
					//much better match is actual alias
					if (foundScore < 10 && t.Alias == targetTableName)
					{
						foundScore = 10;
					}
				}
			}
			//fall back to the last one, which is what we're guessing the thing we're joining has become now
			//mind you, if the join doesn't come first at least we're up a creek
			//and the fall back join case appends a target join
			return tableAliases.Last();
		}

		private YaqlJoinType yaqlJoinTypeFromSqlJoinType(QualifiedJoin qj)
		{
			switch (qj.QualifiedJoinType)
			{
				case QualifiedJoinType.LeftOuter:
					return YaqlJoinType.LEFT;

				case QualifiedJoinType.RightOuter:
					return YaqlJoinType.RIGHT;

				case QualifiedJoinType.Inner:
					// Inner joins map to IN, the same kind used for the added target join.
					return YaqlJoinType.IN; //this fills the same role as keyword inner on subselect only

				case QualifiedJoinType.FullOuter:
					throw new CantEvaluateNodeException(qj, "Full join is not supported on MySQL");

				default:
					throw new CantEvaluateNodeException(qj, qj.QualifiedJoinType + " join is not implemented");
			}
		}

		/// <summary>
		/// This method is only invoked from Upsert, it shouldn't be needed for other use cases as they are written with correct table name case
		/// </summary>
		/// <param name="schema"></param>
		internal void FixTableNamesIncorrectCase(IDataSchema schema)
		{
			//fixes _all_ tables mentioned in the data source
			firstTable.ValidateTableName(schema, false);
			// firstTable must be set here; the constructor sets it from the sources or the target
			// table.
			foreach (var join in joins)
			{
				join.ValidateTableNames(schema);
			}
		}
	}
}
