using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using JALMEFEN.DbServices.Commands;
using JALMEFEN.DbServices.Commands.Ddl;
using JALMEFEN.DbServices.Model;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Model.Native;
using JALMEFEN.DbServices.Model.Schema;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.Points.MySql.Commands;
using JALMEFEN.DbServices.QueryObjectModel;
using JALMEFEN.DbServices.Scripting;
using JALMEFEN.DbServices.Utils;

namespace JALMEFEN.DbServices.Points.MySql
{
	/// <summary>
	/// Encapsulates smart logic for updating the database
	/// </summary>
	public class ValrirexDbKeeperMySql : ValrirexDbKeeperBase<PointMySql>
	{
		/// <summary>
		/// Creates new instance of updater
		/// </summary>
		/// <param name="destination">destination for all update operations</param>
		public ValrirexDbKeeperMySql(PointMySql destination)
			: base(destination)
		{
		}

		/// <summary>
		/// Generates a script for first stage of updating,
		/// which ends with switching off the constraints globally
		/// </summary>
		/// <param name="xmlPoint">XML-based declaration of schema that serves a base for all the rest of updates</param>
		/// <param name="forCustomization">Is this a script for replicating customization project onto xml-based schema</param>
		/// <param name="chosenTables">Tables to process; all tables of <paramref name="xmlPoint"/> when null</param>
		/// <returns>List of commands</returns>
		public override List<CommandBase> getGenerateFirstScript(DataSchema xmlPoint, bool forCustomization, List<string> chosenTables = null)
		{
			// A null list means every table of the XML schema is processed; an empty list means
			// none.
			List<string> perspectiveTables = chosenTables ?? xmlPoint.GetTableNames().ToList();
			var commands = getGenerateFirstScriptCommon(xmlPoint, perspectiveTables, false);
			// Constraints are switched off last, after every first-stage command, so later data
			// moves run without foreign key checks.
			commands.Add(CmdSwitchConstraintsGlobal.Off);
			return commands;
		}

		/// <summary>
		/// Script for the second phase of updating, which ends with switching the constraints back on globally
		/// </summary>
		public override List<CommandBase> getGenerateLastScript(DataSchema schemaToBe, List<string> possibleTables = null)
		{
			var commands = base.getGenerateLastScript(schemaToBe, possibleTables);
			// Constraints come back on only after all last-stage commands, mirroring the
			// switch-off that ends the first script.
			commands.Add(CmdSwitchConstraintsGlobal.On);
			return commands;
		}

		/// <summary>
		/// When adding new columns that were not in the database. An identity column gets an index declared along with it
		/// </summary>
		/// <param name="asIs">DB table state that we began with</param>
		/// <param name="toBe">The required state</param>
		protected override IEnumerable<CommandBase> addMissingColumnsDuringGenerateFirst(TableHeader asIs, TableHeader toBe)
		{
			var columnsToAdd = new List<TableColumn>();
			TableColumn identField = null;
			// If several new columns are identity, only the last one seen gets an index added with
			// it.
			foreach (var c in getColumnsToBeAdded(asIs, toBe))
			{
				if (c.Identity)
				{
					identField = c;
				}
				columnsToAdd.Add(c);
			}

			// With nothing to add no ALTER is produced at all, not even for an index.
			if (columnsToAdd.Count == 0)
				yield break;

			TableIndex indexOnIdentField = null;
			if (identField != null)
			{
				string colName = identField.Name;
				//  Pick first index that has given column as leading if exists, adjust it if required
				indexOnIdentField = toBe.Indices.FirstOrDefault(x => x.Columns[0].Name.Equals(colName, StringComparison.OrdinalIgnoreCase));
				if (indexOnIdentField == null)
				{
					// No suitable index is declared, so a plain unnamed key on the column alone is
					// added with the table change.
					indexOnIdentField = TableIndex.key(null, colName);
					indexOnIdentField.Status = TableEntityStatus.IndexForMySqlAutoIncrement;
				}
				else if (indexOnIdentField.IsPrimaryKey)
				{
					// Build PRIMARY KEY or UNIQUE index constraint in the CREATE TABLE instead
					indexOnIdentField = indexOnIdentField.ShallowCopy(null);
					indexOnIdentField.IsPrimaryKey = false;
					indexOnIdentField.IsClustered = false;
				}
			}

			// Columns and the identity index go into one ALTER, since the auto-increment column
			// needs its index at the moment it is added.
			var command = new CmdAlterTableAddMany()
			{
				TableName = toBe.Name,
				ColumnsToAdd = columnsToAdd,
				supressDefault = true
			};
			if (indexOnIdentField != null)
				command.IndicesToAdd = new List<TableIndex> {indexOnIdentField};
			yield return command;
		}

		/// <summary>
		/// Created on first use and shared by all instances, since it is only needed when a foreign
		/// key index name is too long.
		/// </summary>
		private static readonly Lazy<SHA256> hasher = new Lazy<SHA256>(() => SHA256.Create());

		/// <summary>
		///  Magic value 55 adjusts index name to 64 symbols after the suffix "_xxxxxxxx" is added
		/// </summary>
		private const int MAX_INDEX_NAME_LEN = 64;

		private class YaqlNewGuidWithWorkaroung : YaqlNewGuid
		{
			public override string ToSql(CommandScripter scripter, SqlGenerationOptions options = null)
			{
				// The generated value is also assigned to the session variable @tempUuid so later
				// statements can reuse it.
				return "@tempUuid:=" + base.ToSql(scripter, options);
			}
		}

		private class YaqlNewGuidWithWorkaroungMariaDB : YaqlScalar, YaqlArgument
		{
			private readonly YaqlScalar _scalar;
			public YaqlNewGuidWithWorkaroungMariaDB(YaqlNewGuid param)
			{
				// On MariaDB the new GUID is first converted to the unique identifier type before
				// being assigned to @tempUuid.
				_scalar = Yaql.convert(param, SqlDbType.UniqueIdentifier, 0);
			}
			public string ToSql(CommandScripter scripter, SqlGenerationOptions options = null)
			{
				return "@tempUuid:=" + ((YaqlArgument)_scalar).ToSql(scripter, options);
			}
			public TypeCode GetExpectedType()
			{
				return _scalar.GetExpectedType();
			}
			public YaqlScalar EnsureScalarTypes(Dictionary<YaqlSchemaTable, List<TableColumn>> columns, SqlDbType dbt, DbmsPlatform pointPlatform)
			{
				// Returns itself unchanged, so no type adjustment is applied to this expression.
				return this;
			}
		}
		internal override IEnumerable<CommandBase> GetAdjustIdentTriggersCommands(TableHeader table)
		{
			// Only the first column whose default is IdentCurrent is considered.
			var identColum = table.Columns.FirstOrDefault(c =>
						c.Default.Type == DefaultValueType.IdentCurrent);

			var identTrigger = Destination.SchemaReader.GetTriggers().Where(t =>
				Destination.IsOldIdentTrigger(t) && t.RelatedTable.Equals(table.Name, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();

			// A trigger is created only when such a column exists and no old-style identity
			// trigger is found for the table.
			if (identColum != null && identTrigger == null)
			{
				//Trigger not exisits
				yield return new CmdCreateIndentTrigger(table.Name, identColum.Name, Destination.DbmsVersion);
			}
			else if (MySqlVersionRelatedUtils.UseSmartIdent(Destination.DbmsVersion) && identTrigger != null)
			{
				// With smart identity an existing trigger is rebuilt by drop then create, using a
				// definition derived from the current table.
				identTrigger.Declaration = Destination.GetIdentTriggerDefinition(table, identTrigger);
				yield return new CmdNonTableDrop(identTrigger.Name, identTrigger.Type);
				yield return new CmdNonTableCreate
				{
					Entity = identTrigger
				};
			}
		}

		internal override YaqlScalar getDefaultToInsertIntoColumn(string tableName, TableColumn col)
		{
			var defaultValue = base.getDefaultToInsertIntoColumn(tableName, col);
			
			// Only new-GUID defaults are replaced; every other default is returned as the base
			// produced it.
			if (defaultValue != null && defaultValue is YaqlNewGuid)
			{
				if (this.Destination.IsMariaDB)
				{
					return new YaqlNewGuidWithWorkaroungMariaDB((YaqlNewGuid)defaultValue);
				}
				return new YaqlNewGuidWithWorkaroung();
			}
			
			return defaultValue;
		}

		protected override YaqlScalar DialectBasedDefaultValue(TableColumn col)
		{
			// Date and time columns default to 1900-01-01 rather than a zero date.
			if (col.Type ==
				SqlDbType.SmallDateTime ||
				col.Type == SqlDbType.DateTime ||
				col.Type == SqlDbType.DateTime2 ||
				col.Type == SqlDbType.Date ||
				col.Type == SqlDbType.DateTimeOffset)
			{
				//zero date is forbidden
				return Yaql.constant("1900-01-01", SqlDbType.Variant);
			}

			if (ConvertRawDefaultToConstant(col))
			{
				return Yaql.constant(col.Default.RawValue, SqlDbType.Variant);
			}

			return null;
		}

		/// <summary>
		/// Returns whether given column has default, that can be converted to
		/// "DEFAULT CONSTANT" from declaration "DEFAULT(CONSTANT)",
		/// which is required for by mysql
		/// </summary>
		private bool ConvertRawDefaultToConstant(TableColumn col)
		{
			var raw = col.Default.RawValue;
			// Only user-object columns with a raw, non-expression default qualify.
			if ((!col.isUserObject()) || (raw == null) || col.Default.IsDefaultExpression)
				return false;
			if (!(
				col.Type == SqlDbType.Char ||
				col.Type == SqlDbType.NChar ||
				col.Type == SqlDbType.VarChar ||
				col.Type == SqlDbType.NVarChar ||
				col.Type == SqlDbType.Text ||
				col.Type == SqlDbType.NText
				))
				return false;
			var quoteChar = Destination.Scripter.getStringQuote();
			// A raw value already wrapped in the scripter's string quote is left as it is.
			if (raw.First() == quoteChar && raw.Last() == quoteChar)
				return false;
			return true;
		}

		protected override bool DialectBasedTypesEqual(TableColumn asIs, TableColumn toBe)
		{
			// DateTime targets match an existing Udt, SmallDateTime or DateTime column, and Bit
			// matches TinyInt of size 3 or 11, so no type change is scripted for them.
			return
				(toBe.Type == SqlDbType.SmallDateTime || toBe.Type == SqlDbType.DateTime)
					&&
					(asIs.Type == SqlDbType.Udt || asIs.Type == SqlDbType.SmallDateTime || asIs.Type == SqlDbType.DateTime)
				||
				toBe.Type == SqlDbType.Bit && asIs.Type == SqlDbType.TinyInt && (asIs.Size == 3 || asIs.Size == 11);
		}

		protected override CommandBase GenerateDatabaseRecordStatusPartition(TableHeader table)
		{
			return new CmdCreateRecordStatusPartition(table, true);
		}

		protected override IEnumerable<CommandBase> getDropConstraintsScript(TableHeader asIs, bool fullText)
		{
			// Yields nothing, so no constraint-drop commands are produced for this platform.
			yield break;
		}

		/// <summary>
		/// Table Note and any index that ends with _reversed should not be changed
		/// Otherwise the notes will not sort correctly
		/// </summary>
		private bool SkipAdjustingIndex(string indexName)
		{
			// Matching ignores case, so "_reversed" also matches.
			return string.Equals(indexName, "Note_PK", StringComparison.OrdinalIgnoreCase) ||
						indexName.EndsWith("_REVERSED", StringComparison.OrdinalIgnoreCase);
		}
		protected override IEnumerable<CommandBase> getCreateTableScript(TableHeader toBe, bool dbCanFullText,
			bool createRawDefaults)
		{
			var create = new CmdTableCreate(toBe.Name, this.Destination.DbmsVersion);
			if (createRawDefaults)
			{
				create.DefaultsCreation = DefaultScriptingMethod.RawExpressionsWhereRequired;
			}
			else
			{
				create.DefaultsCreation = DefaultScriptingMethod.AllAsConstraints;
			}
			create.Columns.AddRange(toBe.Columns);
			//  Search for index that contains FullText Column, we 
			//  create appropriate index with a specific name to use it in
			//  fullTextIndex clause during table creation
			var ftIdx = toBe.Indices.FirstOrDefault(x => x.IsFullText);
			// The full-text index's related name marks an auxiliary index that is left out of the
			// CREATE TABLE below.
			var auxIndexName = ftIdx?.mssqlRelatedIndexName;
			create.Indices.AddRange(toBe.Indices.Select(a => SkipAdjustingIndex(a.Name) ? a : adjustIndex(a))
				//  If index was the auxiliary index, don't create it
				.Where(ix => auxIndexName == null || !ix.Name.Equals(auxIndexName, StringComparison.OrdinalIgnoreCase)));

			//  Ensure index on identity column is desirable by checking it against the effective PK

			var aiColumn = toBe.Columns.FirstOrDefault(c => c.Identity);
			if (aiColumn != null)
			{
				//  For MySQL identity means PK (designer) or Index (require);
				//  smething may be not right, e.g. a unique/non-unique index
				//  is declared instead of it, whereby creation of this handy
				//  index can fail or produce illegal non-clustered PK, so
				//  ensure the index for the column is declared and is effective

				bool declaredIdxOnColumn = create.Indices.Any(idx => idx.Columns[0].Name == aiColumn.Name);
				//  Indices are saved in dictionary first and PRIMARY is the last, so 
				//  normally but not necessarily PK at this point is the actual pk
				bool effectivePKOtherColumn = create.Indices.Any(i =>
						i.IsPrimaryKey &&
						i.Columns.Any(c => c.Name == aiColumn.Name) &&
						i.Columns.First().Name != aiColumn.Name);
				// A dedicated non-unique index named table + "_AUTOINCR_Special" gives the
				// auto-increment column a leading index.
				if (!declaredIdxOnColumn || effectivePKOtherColumn)
				{
					const string autoincrIdxSuffix = "_AUTOINCR_Special";
					var idxOnAiColumn = new TableIndex(toBe.Name + autoincrIdxSuffix, false, false)
					{
						Status = TableEntityStatus.IndexForMySqlAutoIncrement
					};
					idxOnAiColumn.Columns.Add(new TableIndexOnColumn(aiColumn.Name)
					{
						Status = TableEntityStatus.IndexForMySqlAutoIncrement
					});
					create.Indices.Add(idxOnAiColumn);
				}
			}
			yield return create;
		}

		protected override TableIndex adjustIndex(TableIndex toBeIdx)
		{
			// Any index containing CompanyID is rebuilt with CompanyID first and the other columns
			// in their original order.
			var company = toBeIdx.Columns.FirstOrDefault(c => c.Name.Equals("CompanyID", StringComparison.OrdinalIgnoreCase));
			if (company != null)
			{
				var adjusted = new TableIndex(toBeIdx.Name, toBeIdx.IsPrimaryKey, toBeIdx.IsUnique)
				{
					IsClustered = toBeIdx.IsClustered,
					Status = TableEntityStatus.IndexAlteredForBetterCardinality,
					IsFullText = toBeIdx.IsFullText,
					Columns = { company }
				};
				// Except also removes any duplicate column entries from the remainder.
				adjusted.Columns.AddRange(toBeIdx.Columns.Except(new List<TableIndexOnColumn> { company }));
				return adjusted;
			}
			return toBeIdx;
		}
		protected override void adjustFk(TableForeignKey fk)
		{
			// Moving CompanyID to the front keeps the foreign key column order in line with
			// indexes reordered by adjustIndex.
			var compCol = fk.Columns.FirstOrDefault(c => c.Item1.Equals("CompanyID", StringComparison.OrdinalIgnoreCase));
			// Company columns is always first in the index
			if (compCol != null)
			{
				fk.Columns.Remove(compCol);
				fk.Columns.Insert(0, compCol);
			}
		}

		protected override IEnumerable<CommandBase> getRegularFkCreationScript(Dictionary<string, ICollection<TableIndex>> tableToIndices, TableForeignKey fk, TableHeader parentTable,
			TableHeader referencedTable)
		{
			// tableToIndices caches indexes per table across calls, so later foreign keys can
			// reuse indexes created for earlier ones.
			if (!tableToIndices.TryGetValue(fk.ReferencedTable, out var indicesOnReferenced))
			{
				tableToIndices.Add(fk.ReferencedTable, indicesOnReferenced = new HashSet<TableIndex>(new TableIndexComparer()));
			}

			var matchingIndexOnReferenced = getIndexForFkTable(fk, indicesOnReferenced, true, out var isNew);
			if (isNew)
			{
				// Remove existing index
				var oldIdxOnReferenced = indicesOnReferenced.FirstOrDefault(ix =>
					ix.Name.Equals(matchingIndexOnReferenced.Name, StringComparison.OrdinalIgnoreCase));
				// An index with the same name but different columns is dropped before the new one
				// is created, since names must be unique per table.
				if (oldIdxOnReferenced != null)
				{
					indicesOnReferenced.Remove(oldIdxOnReferenced);
					// Drop and recreate
					yield return new CmdIndexDrop(fk.ReferencedTable, oldIdxOnReferenced);
				}

				indicesOnReferenced.Add(matchingIndexOnReferenced);

				// get the table from parameter
				yield return new CmdIndexCreate(matchingIndexOnReferenced, referencedTable);
			}

			#region PARENT TABLE Index

			if (!tableToIndices.TryGetValue(fk.ParentTable, out var indicesOnParent))
			{
				tableToIndices.Add(fk.ParentTable, indicesOnParent = new HashSet<TableIndex>(new TableIndexComparer()));
			}

			var matchingIndexOnParent = getIndexForFkTable(fk, indicesOnParent, false, out isNew);
			if (isNew)
			{
				// Remove existing index
				var oldIdxOnParent =
					indicesOnParent.FirstOrDefault(ix => ix.Name.Equals(matchingIndexOnParent.Name, StringComparison.OrdinalIgnoreCase));
				if (oldIdxOnParent != null)
				{
					indicesOnParent.Remove(oldIdxOnParent);
					// Drop and recreate
					yield return new CmdIndexDrop(fk.ParentTable, oldIdxOnParent);
				}

				indicesOnParent.Add(matchingIndexOnParent);
				// get the table from parameter
				yield return new CmdIndexCreate(matchingIndexOnParent, parentTable);
			}

			#endregion

			// get the tables from 2 parameters
			yield return new CmdForeignKeyCreate(fk.Name, parentTable, fk.ReferencedTable, fk.Columns)
			{
				mysql_IndexNameOnParentTable = matchingIndexOnParent.Name
			};
		}

		

		private static TableIndex getIndexForFkTable(TableForeignKey fk, IEnumerable<TableIndex> indicesOnTable, bool isReferencedTable, out bool isNew)
		{
			foreach (var ix in indicesOnTable)
			{
				int fkColsCount = fk.Columns.Count;
				// An index qualifies only if its leading columns equal the key columns in order;
				// extra trailing columns are allowed.
				if (ix.Columns.Count < fkColsCount)
					continue;
				int i;
				bool match = true;
				for (i = 0; i < fkColsCount; i++)
				{
					var fkCol = isReferencedTable ? fk.Columns[i].Item2 : fk.Columns[i].Item1;
					if (!ix.Columns[i].Name.Equals(fkCol, StringComparison.OrdinalIgnoreCase))
					{
						match = false;
						break;
					}
				}
				if (match)
				{
					isNew = false;
					return ix;
				}
			}

			isNew = true;
			// Prefixes keep referenced ("R_") and parent ("P_") index names for the same key
			// distinct.
			var idxName = $"{(isReferencedTable ? "R_" : "P_")}{fk.Name}";
			// Example: a 70-character name becomes its first 55 characters, "_", and the first
			// four hash bytes as 8 hex digits.
			if (idxName.Length > MAX_INDEX_NAME_LEN)
			{
				var hash = hasher.Value.ComputeHash(Encoding.UTF8.GetBytes(idxName));
				idxName = idxName.Substring(0, 55) + "_" + BitConverter.ToUInt32(hash, 0).ToString("X8");
			}

			var newIdx = new TableIndex(idxName, false, false)
			{
				Status = TableEntityStatus.IndexForMySqlForeignKey
			};
			newIdx.Columns.AddRange(fk.Columns.Select(columnPair => new TableIndexOnColumn(isReferencedTable ? columnPair.Item2 : columnPair.Item1)));
			return newIdx;
		}

		public override void CalculateTablesSize()
		{
			var storedProcedure = new CmdMySqlStoredProcCall("sp_CalculateTablesSize", Destination.DbName);
			
			// The size calculation gets 120 times the normal timeout, statistics below 10 times.
			Destination.executeCommands(new List<CommandBase>() {storedProcedure}, new ExecutionContext(new SimpleExecutionObserver()) { TimeoutMultiplier = 120 }, false);
		}

		public override void UpdateStatistic()
		{
			var storedProcedure = new CmdMySqlStoredProcCall("sp_updatestats", Destination.DbName);
			
			Destination.executeCommands(new List<CommandBase>() {storedProcedure} , new ExecutionContext(new SimpleExecutionObserver()) { TimeoutMultiplier = 10 } , false);
		}
	}
}
