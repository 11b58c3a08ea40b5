/*
 * Builds SQL Server command lists for creating and upgrading the database schema, mostly as lazy
 * iterators of CommandBase. getGenerateFirstScript can add a full-text catalog, then appends the
 * shared base script, and then adds a command that enables the full-text procedures. The drop,
 * create and data-move steps add SQL Server rules: full-text indexes keyed on a uniqueidentifier
 * column, and IDENTITY_INSERT around copies. Servers with a major version below 11 move data
 * through the pp_MoveData stored procedure instead. A cached flag makes sure the record-status
 * partition is requested at most once per keeper.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using JALMEFEN.DbServices.Commands;
using JALMEFEN.DbServices.Commands.Ddl;
using JALMEFEN.DbServices.Model;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Model.Native;
using JALMEFEN.DbServices.Model.Schema;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.Points.MsSql.Commands;
using JALMEFEN.DbServices.Points.MySql;
using JALMEFEN.DbServices.QueryObjectModel;
using JALMEFEN.DbServices.Utils;

namespace JALMEFEN.DbServices.Points.MsSql
{
	public class ValrirexDbKeeperMsSql : ValrirexDbKeeperBase<PointMsSqlServer>
	{
		public ValrirexDbKeeperMsSql(PointMsSqlServer destination) : base(destination)
		{
		}

		/// <summary>
		/// The result runs in this order: the optional catalog, the common commands, then the
		/// full-text procedures command unless forCustomization is set.
		/// </summary>
		public override List<CommandBase> getGenerateFirstScript(DataSchema schema, bool forCustomization, List<string> chosenTables = null)
		{
			List<CommandBase> result = new List<CommandBase>();

			// A null chosenTables means every table in the new schema is used.
			List<string> usedTables = chosenTables ?? schema.GetTableNames().ToList();

			bool dbSupportsFullText = Destination.isDbmsFullTextCapable();

			if (dbSupportsFullText)
			{
				// selectScalar gives an int?, and a null count does not equal 0, so a catalog is
				// added only when the count is really zero.
				int? ftsCatalogCount = Destination.selectScalar<int>("count(*) from sys.fulltext_catalogs", false);
				if (ftsCatalogCount == 0)
				{
					result.Add(new CmdCreateFulltextCatalog());
				}
			}

			result.AddRange(getGenerateFirstScriptCommon(schema, usedTables, dbSupportsFullText));

			if (!forCustomization)
			{
				// The result is the current tables with a full-text index, plus new-schema tables
				// with one whose names are not already listed (compared without case). For
				// example, current A(FT) and new a(FT), B(FT) give A and B.
				var fullTextTables = Destination.Schema.GetTableNames().Select(Destination.Schema.GetTable).Where(t => t.HasFullTextIndex()).ToList();
				fullTextTables = fullTextTables.Union(schema.GetTableNames().Where(t => fullTextTables.All(f => !f.Name.Equals(t, StringComparison.OrdinalIgnoreCase))).Select(schema.GetTable).Where(t => t.HasFullTextIndex())).ToList();
				result.Add(new CmdAlterFullTextEnableProcs { Tables = fullTextTables });
			}
			return result;
		}

		protected override CommandBase GenerateDatabaseRecordStatusPartition(TableHeader table)
		{
			return new CmdCreateRecordStatusPartition(table, NeedToCreateRecordStatusPartition());
		}

		private bool? _needToCreateRecordStatusPartition;
		/// <summary>
		/// Only the first call can return true, and only if the partition is missing. Every later
		/// call returns false, even when the first call also returned false.
		/// </summary>
		private bool NeedToCreateRecordStatusPartition()
		{
			if (!_needToCreateRecordStatusPartition.HasValue)
			{
				_needToCreateRecordStatusPartition =
					!Destination.IsRecordStatusPartitionExists();
				return (bool) _needToCreateRecordStatusPartition;
			}
			return false;
		}

		/// <summary>
		/// A command is produced only when at least one column is missing, and it adds all of them
		/// in one statement.
		/// </summary>
		protected override IEnumerable<CommandBase> addMissingColumnsDuringGenerateFirst(TableHeader asIs, TableHeader toBe)
		{
			List<TableColumn> added = getColumnsToBeAdded(asIs, toBe).ToList();
			if (added.Count > 0)
				yield return new CmdAlterTableAddColumns { TableName = toBe.Name, ColumnsToAdd = added };
		}

		/// <summary>
		/// Drops, in order: foreign keys on other tables that point at this table, named default
		/// constraints, the full-text index, the other indices, and this table's own foreign keys.
		/// Primary keys are renamed with a "Removed" prefix instead of being dropped.
		/// </summary>
		protected override IEnumerable<CommandBase> getDropConstraintsScript(TableHeader asIs, bool fullText)
		{
			// Refs
			IEnumerable<string> allTableNames = Destination.Schema.GetTableNames();

			IEnumerable<TableHeader> tables = allTableNames.Select(Destination.Schema.GetTable);

			IEnumerable<TableForeignKey> incomingForeignKeys = from th in tables from k in th.ForeignKeys where k.ReferencedTable == asIs.Name select k;
			foreach (TableForeignKey referencing in incomingForeignKeys)
			{
				yield return new CmdForeignKeyDrop(referencing);
			}

			foreach (var column in asIs.Columns.Where(c => !string.IsNullOrWhiteSpace(c.Default.ConstraintName)))
			{
				yield return new CmdDropConstraint { TableName = asIs.Name, ConstraintName = column.Default.ConstraintName};
			}

			// SQL Server will not drop the unique index that a full-text index uses as its key
			// while the full-text index still exists, so the full-text index goes first.
			TableIndex fti = asIs.Indices.FirstOrDefault(x => x.IsFullText);
			if (fti != null)
			{
				yield return new CmdIndexDrop(asIs.Name, fti);
			}
			foreach (TableIndex tI in asIs.Indices)
			{
				if (tI.IsPrimaryKey)
					yield return new CmdRenameConstraint { ConstraintName = tI.Name, NewName = "Removed" + tI.Name };
				else if (!tI.IsFullText)
					yield return new CmdIndexDrop(asIs.Name, tI);
			}
			foreach (TableForeignKey fk in asIs.ForeignKeys)
			{
				yield return new CmdForeignKeyDrop(fk.Name, asIs.Name, fk.backingTriggerName);
			}
		}


		/// <summary>
		/// Yields the table creation with columns and adjusted indices, then, if needed, the
		/// full-text index. Defaults are scripted raw or as constraints, depending on
		/// createRawDefaults.
		/// </summary>
		protected override IEnumerable<CommandBase> getCreateTableScript(TableHeader toBe, bool dbSupportsFullText, bool createRawDefaults)
		{
			CmdTableCreate create = new CmdTableCreate(toBe.Name, Destination.DbmsVersion)
			{
				DefaultsCreation = createRawDefaults ? DefaultScriptingMethod.Raw : DefaultScriptingMethod.Constraint,
			};
			create.Columns.AddRange(toBe.Columns);
			create.Indices.AddRange(toBe.Indices.Select(adjustIndex));
			yield return create;

			TableIndex fti = toBe.Indices.FirstOrDefault(x => x.IsFullText);
			if (fti != null)
			{
				//until tables with identity are created we cannot add fts index
				TableIndex relatedIndex = toBe.Indices.FirstOrDefault(i => i.Name == fti.mssqlRelatedIndexName);
				// The key column is the first column of the index named by mssqlRelatedIndexName,
				// or the table's last column when that index is not found. It must be a
				// uniqueidentifier, otherwise an exception is thrown.
				TableColumn ftsKeyColumn = relatedIndex != null ? toBe.getColumnByName(relatedIndex.Columns[0].Name) : toBe.Columns.Last();
				if (ftsKeyColumn.Type != SqlDbType.UniqueIdentifier)
					throw new InvalidOperationException("Full text index key column has wrong type: " + ftsKeyColumn.Type + " (UUID expected)");
				// This changes the column in toBe itself, so the NewUuid default is set even when
				// the server has no full-text support and no index is created.
				ftsKeyColumn.Default.Type = DefaultValueType.NewUuid;
				if (dbSupportsFullText)
					yield return new CmdIndexCreate(fti, toBe);
			}
		}

		protected override IEnumerable<CommandBase> getUpgradeForValrirexTable(TableHeader toBe, TableHeader asIs, List<string> recreatedTables)
		{
			foreach (var cmd in base.getUpgradeForValrirexTable(toBe, asIs, recreatedTables))
				yield return cmd;

			// Constraints on the table are switched back on after all of the base upgrade
			// commands.
			yield return CmdSwitchConstraintsOnTable.On(toBe);
		}

		protected override IEnumerable<CommandBase> moveData(TableHeader toBe, TableHeader asIs)
		{
			// Servers below major version 11 use the stored procedure path. Newer ones wrap the
			// base copy in IDENTITY_INSERT ON/OFF when the target has an identity column, because
			// SQL Server rejects explicit identity values otherwise.
			if (Destination.DbmsVersion.Major < 11)
			{
				foreach (var cmd in oldMoveData(toBe, asIs))
					yield return cmd;
			}
			else
			{				
				bool hasIdentity = toBe.Columns.Any(c => c.Identity);
				if (hasIdentity)
					yield return new CmdIdentityInsert(true) {TableName = toBe.Name};				
				foreach (var cmd in base.moveData(toBe, asIs))
					yield return cmd;
				if (hasIdentity)
					yield return new CmdIdentityInsert(false) { TableName = toBe.Name };
			}
		}

		/// <summary>
		/// Builds matching insert-column and select-value lists for pp_MoveData. Timestamp columns
		/// are skipped, because SQL Server cannot insert them explicitly. The identity column is
		/// left out of the lists and passed separately. For example, with Id identity, Name
		/// nullable and Qty not nullable, the lists are "Name, Qty" and "Name, coalesce(Qty,
		/// default)", with the names quoted by the scripter.
		/// </summary>
		private IEnumerable<CommandBase> oldMoveData(TableHeader toBe, TableHeader asIs)
		{
			StringBuilder insertColumns = new StringBuilder();
			StringBuilder selectValues = new StringBuilder();
			SqlScripterBase scripter = Destination.Scripter;
			bool first = true;

			string identityColumn = null;
			string identityColumnSql = null;
			foreach (var columnToBe in toBe.Columns)
			{
				if (columnToBe.Type == SqlDbType.Timestamp)
					continue;
				if (columnToBe.Identity)
				{
					identityColumn = columnToBe.Name;
					identityColumnSql = scripter.quoteColumn(identityColumn);
					if (columnToBe.Name.StartsWith("Company") && columnToBe.Name != "CompanyID")
					{
						// it was "CompanyID" LD column in old dacs => cos it has identity now
						identityColumnSql = $"coalesce({identityColumnSql}, {scripter.quoteColumn(columnToBe.Name.Substring("Company".Length))})";
					}
					continue;
				}

				// The default is rendered as SQL so it can fill nulls in non-nullable columns.
				string def = ((YaqlArgument)getDefaultToInsertIntoColumn(toBe.Name, columnToBe)).ToSql(scripter, null);

				if (first)
					first = false;
				else
				{
					insertColumns.Append(", ");
					selectValues.Append(", ");
				}
				insertColumns.Append(scripter.quoteColumn(columnToBe.Name));

				if (columnToBe.IsNullable)
					selectValues.Append(scripter.quoteColumn(columnToBe.Name));
				else
					selectValues.AppendFormat("coalesce({0}, {1})", scripter.quoteColumn(columnToBe.Name), def);
			}

			// When the table has no identity column, the last two arguments are null.
			yield return new CmdExecuteStoredProc("pp_MoveData") {Arguments = { toBe.Name, insertColumns.ToString(), selectValues.ToString(), identityColumn, identityColumnSql}};
		}

		public override void CalculateTablesSize()
		{
			CmdExecuteStoredProc cmd = new CmdExecuteStoredProc("sp_CalculateTablesSize");
			// Runs at once through the destination with a timeout multiplier of 120, where
			// UpdateStatistic uses 10.
			Destination.executeCommands(new List<CommandBase> { cmd }, new ExecutionContext(new SimpleExecutionObserver()) { TimeoutMultiplier = 120 }, false);
		}

		public override void UpdateStatistic()
		{
			CmdExecuteStoredProc cmd = new CmdExecuteStoredProc("pp_updstats");
			Destination.executeCommands(new List<CommandBase> { cmd }, new ExecutionContext(new SimpleExecutionObserver()) { TimeoutMultiplier = 10 }, false);
		}
	
		/// <summary>
		/// SQL Server needs no identity-adjusting triggers, so nothing is yielded.
		/// </summary>
		internal override IEnumerable<CommandBase> GetAdjustIdentTriggersCommands(TableHeader table)
		{
			yield break;
		}
	}
}
