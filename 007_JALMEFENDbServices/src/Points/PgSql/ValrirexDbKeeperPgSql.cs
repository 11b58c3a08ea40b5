/*
 * Supplies the PostgreSQL-specific parts of schema migration to the shared keeper base. The first
 * script ensures the database and schema exist, runs the common steps, enables full-text
 * procedures when not customizing, and turns constraints off globally. The last script adds unique
 * indexes for string primary keys, runs the base steps and turns constraints back on. Column
 * comparison treats related SQL types as equal. Defaults for date and unquoted string columns
 * become constants. Table creation, index drops, identity-trigger adjustment and maintenance
 * procedure calls are also defined here.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using JALMEFEN.DbServices.Commands;
using JALMEFEN.DbServices.Commands.Ddl;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Model.Native;
using JALMEFEN.DbServices.Model.Schema;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.Points.PgSql.Commands;
using JALMEFEN.DbServices.QueryObjectModel;
using JALMEFEN.DbServices.Utils;

namespace JALMEFEN.DbServices.Points.PgSql
{
	public class ValrirexDbKeeperPgSql : ValrirexDbKeeperBase<PointPgSql>
	{
		public ValrirexDbKeeperPgSql(PointPgSql destination)
			: base(destination)
		{
		}

		protected override YaqlScalar DialectBasedDefaultValue(TableColumn col)
		{
			// Every date or time type gets the same fixed date constant, whatever its raw default
			// is.
			if (col.Type == SqlDbType.SmallDateTime || col.Type == SqlDbType.DateTime || col.Type == SqlDbType.DateTime2 || col.Type == SqlDbType.Date || col.Type == SqlDbType.DateTimeOffset)
			{
				return Yaql.constant("1900-01-01", SqlDbType.Variant);
			}

			if (ConvertRawDefaultToConstant(col))
			{
				return Yaql.constant(col.Default.RawValue, SqlDbType.Variant);
			}

			return null;
		}

		/// <summary>
		/// Returns true only when there is a raw default, the column is a character or text type,
		/// and the raw value is not enclosed in the scripter's quote character. For example, with a
		/// quote of ' the value 'abc' gives false and abc gives true.
		/// </summary>
		private bool ConvertRawDefaultToConstant(TableColumn col)
		{
			if (col.Default.RawValue == null)
				return false;
			if (!(col.Type == SqlDbType.Char || col.Type == SqlDbType.NChar ||
				  col.Type == SqlDbType.NText || col.Type == SqlDbType.NVarChar ||
				  col.Type == SqlDbType.Text || col.Type == SqlDbType.VarChar))
				return false;
			char quote = Destination.Scripter.getStringQuote();
			if (col.Default.RawValue.First() == quote && col.Default.RawValue.Last() == quote)
				return false;
			return true;
		}

		public override List<CommandBase> getGenerateFirstScript(DataSchema schema, bool forCustomization,
			List<string> chosenTables = null)
		{
			// When no tables are chosen, every table in the target schema is used.
			var usedTables = chosenTables ?? schema.GetTableNames().ToList();

			var script = new List<CommandBase>();

			//Create database if required and switch to it or get existing version.
			script.Add(new CmdDatabaseEnsureSettings { dbName = this.Destination.DbName, schemaName = this.Destination.DbSchema });

			script.AddRange(getGenerateFirstScriptCommon(schema, usedTables, Destination.isDbmsFullTextCapable()));

			if (!forCustomization)
			{
				// Collects the full-text tables the destination already has. It then adds
				// target-schema tables with a full-text index whose names (ignoring case) are not
				// already listed. For example, if the destination has A with full-text and the
				// target schema has A and B with full-text, the result is the destination's A plus
				// the target's B.
				var fullTextTables = Destination.Schema.GetTableNames().Select(Destination.Schema.GetTable)
					.Where(t => t.HasFullTextIndex()).ToList();
				fullTextTables = fullTextTables.Union(schema.GetTableNames()
					.Where(t => fullTextTables.All(f => !f.Name.Equals(t, StringComparison.OrdinalIgnoreCase)))
					.Select(schema.GetTable)
					.Where(t => t.HasFullTextIndex())).ToList();
				script.Add(new CmdAlterFullTextEnableProcs { Tables = fullTextTables });
			}

			// Constraints stay off until getGenerateLastScript appends the matching On command.
			script.Add(CmdSwitchConstraintsGlobal.Off);

			return script;
		}

		protected override bool DialectBasedTypesEqual(TableColumn asIs, TableColumn toBe) =>
				AreDbTypesEquals(asIs.Type, toBe.Type);

		protected override CommandBase GenerateDatabaseRecordStatusPartition(TableHeader table) => new CmdNonScriptable();

		protected override IEnumerable<CommandBase> addMissingColumnsDuringGenerateFirst(TableHeader asIs,
																						 TableHeader toBe)
		{
			// At most one command is produced, holding all missing columns, and none when nothing
			// is missing.
			var colsToAdd = this.getColumnsToBeAdded(asIs, toBe).ToList();
			if (colsToAdd.Count > 0)
			{
				yield return new CmdAlterTableAddColumns
				{
					TableName = toBe.Name,
					ColumnsToAdd = colsToAdd
				};
			}
		}

		protected override IEnumerable<CommandBase> getDropConstraintsScript(TableHeader asIs, bool fullText)
		{
			// Every index of the existing table is dropped, whatever the fullText flag is.
			foreach (TableIndex ind in asIs.Indices)
				yield return new CmdIndexDrop(asIs.Name, ind);
		}

		protected override IEnumerable<CommandBase> getCreateTableScript(TableHeader toBe, bool dbSupportsFullText, bool createRawDefaults)
		{
			TableIndex fullTextIndex = toBe.Indices.FirstOrDefault(x => x.IsFullText);
			// The full-text index's related index is left out of the created table.
			string auxIndexName = fullTextIndex?.mssqlRelatedIndexName;

			var ddl = new CmdTableCreate(toBe.Name, Destination.DbmsVersion)
			{
				DefaultsCreation = createRawDefaults
					? DefaultScriptingMethod.RawValue
					: DefaultScriptingMethod.DbAgnosticFunction
			};
			ddl.Columns.AddRange(toBe.Columns);
			// Indexes named Note_PK or ending in _REVERSED are kept as they are; every other index
			// goes through adjustIndex.
			ddl.Indices.AddRange(toBe.Indices.Select(a => SkipAdjustingIndex(a.Name) ? a : adjustIndex(a))
				.Where(ix => auxIndexName == null || !ix.Name.Equals(auxIndexName, StringComparison.OrdinalIgnoreCase)));

			yield return ddl;

		}

		/// <summary>
		/// If the primary key has a long-string column, a unique index over the same columns is
		/// added, named after the key with _unq appended; Doc_PK, for example, becomes Doc_PK_unq.
		/// </summary>
		private void EnsureUniqueIndexFromPkForStringColimns(TableHeader table)
		{
			TableIndex pk = table.Indices.FirstOrDefault(i => i.IsPrimaryKey);
			if (pk != null)
			{
				bool pkContainsString = pk.Columns.Any(c => PgSqlScripter.IsLongString(c.DbType));
				if (pkContainsString)
				{
					table.Indices.Add(TableIndex.unique(pk.Name + "_unq", pk.Columns));
				}
			}
		}

		public override List<CommandBase> getGenerateLastScript(DataSchema schemaToBe, List<string> possibleTables = null)
		{
			// This changes the target schema's headers in place, and does so before the base
			// builds its script, so the base sees the added unique indexes.
			schemaToBe.ToList().ForEach(t =>
			{
				EnsureUniqueIndexFromPkForStringColimns(t);
			});

			List<CommandBase> basicScript = base.getGenerateLastScript(schemaToBe, possibleTables);
			basicScript.Add(CmdSwitchConstraintsGlobal.On);
			return basicScript;
		}

		private static readonly SqlDbType[] _stringTypes =
		{
			SqlDbType.Char,
			SqlDbType.VarChar,
			SqlDbType.NChar,
			SqlDbType.NVarChar
		};

		private static readonly SqlDbType[] _intTypes =
		{
			SqlDbType.SmallInt,
			SqlDbType.TinyInt
		};

		private static readonly SqlDbType[] _binaryTypes =
		{
			SqlDbType.VarBinary,
			SqlDbType.Binary
		};

		private static readonly SqlDbType[] _textTypes =
		{
			SqlDbType.NText,
			SqlDbType.Text
		};

		private static readonly SqlDbType[] _dateTypes =
		{
			SqlDbType.DateTime,
			SqlDbType.DateTime2,
			SqlDbType.SmallDateTime
		};

		/// <summary>
		/// Types within the same group count as equal; for example, VarChar and NChar match, and so
		/// do SmallInt and TinyInt. Int against SmallInt is not in a shared group, so it is decided
		/// by the base comparison.
		/// </summary>
		protected override bool AreDbTypesEquals(SqlDbType a, SqlDbType b)
		{
			if (_stringTypes.Contains(a) && _stringTypes.Contains(b))
				return true;
			if (_intTypes.Contains(a) && _intTypes.Contains(b))
				return true;
			if (_binaryTypes.Contains(a) && _binaryTypes.Contains(b))
				return true;
			if (_textTypes.Contains(a) && _textTypes.Contains(b))
				return true;
			if (_dateTypes.Contains(a) && _dateTypes.Contains(b))
				return true;

			return base.AreDbTypesEquals(a, b);
		}

		private bool SkipAdjustingIndex(string indexName)
		{
			return
				indexName.Equals("Note_PK", StringComparison.OrdinalIgnoreCase) ||
				indexName.EndsWith("_REVERSED", StringComparison.OrdinalIgnoreCase);
		}

		public override void CalculateTablesSize()
		{
			var toExec = new List<CommandBase>
			{
				new CmdPgSqlStoredProcCall("sp_CalculateTablesSize", new string[] {})
			};
			// Runs with a timeout multiplier of 60, against 10 for the statistics update.
			Destination.executeCommands(toExec, new ExecutionContext(new SimpleExecutionObserver()) {TimeoutMultiplier = 60 });
		}

		public override void UpdateStatistic()
		{
			var toExec = new List<CommandBase>
			{
				new CmdPgSqlStoredProcCall("sp_updatestats", new[] {Destination.DbName})
			};
			Destination.executeCommands(toExec, new ExecutionContext(new SimpleExecutionObserver()) {TimeoutMultiplier = 10});
		}

		internal override IEnumerable<CommandBase> GetAdjustIdentTriggersCommands(TableHeader table)
		{
			TableColumn withCurrentValueAsDefault = table.Columns.FirstOrDefault(c =>
				c.Default.Type == DefaultValueType.IdentCurrent);
			// SingleOrDefault throws if the table has more than one identity column.
			TableColumn identCol = table.Columns.SingleOrDefault(c => c.Identity);
			Trigger tableIdentTrigger = Destination.SchemaReader.GetTriggers()
				.Where(t => Destination.IsIdentTrigger(t) && t.RelatedTable.Equals(table.Name, StringComparison.OrdinalIgnoreCase))
				.FirstOrDefault();
			// Creating a trigger takes priority. An existing identity trigger is dropped only when
			// the table no longer pairs an IdentCurrent default with an identity column. If
			// neither case applies, no command is produced.
			if (withCurrentValueAsDefault != null && identCol != null)
			{
				yield return new CmdCreateIndentTrigger(table.Name, withCurrentValueAsDefault.Name, identCol.Name);
				yield break;
			}
			if (tableIdentTrigger != null)
			{
				yield return new CmdNonTableDrop(tableIdentTrigger.Name, tableIdentTrigger.Type);
				yield break;
			}
		}

	}
}
