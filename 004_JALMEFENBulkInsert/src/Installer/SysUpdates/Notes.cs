/*
 * Builds lists of schema and data commands that convert note identifiers from integers to GUIDs
 * and then make sure every row has one that is unique. ConvertMasterDataToGuid keeps the integer
 * ids of the Note table in oldNoteID and gives it a GUID NoteID. ConvertReferrerDataToGuid joins
 * other tables on that column, so its commands can only work after the Note commands have run.
 * EnsureAllRecordsHaveNoteIds and GenerateValueForNullOrDuplicateNoteId fill null values and split
 * duplicate values. MakeNoteIdUniqueAndNotNull turns NoteID indexes unique, and creating those
 * indexes would fail on duplicate values. Most work is returned as commands for a caller to run,
 * but some methods query the database while they build, and ConvertReferrerDataToGuid changes the
 * in-memory schema headers it reads.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using JALMEFEN.DbServices.Commands;
using JALMEFEN.DbServices.Commands.Data;
using JALMEFEN.DbServices.Commands.Ddl;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Model.Native;
using JALMEFEN.DbServices.Model.Schema;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.Points.MsSql;
using JALMEFEN.DbServices.Points.MsSql.Commands;
using JALMEFEN.DbServices.QueryObjectModel;
using JALMEFEN.DbServices.Scripting;
using JALMEFEN.DbServices;
using static JALMEFEN.DbServices.Model.ValrirexDb;
using MySqlCmdSwitchConstraintsGlobal = JALMEFEN.DbServices.Points.MySql.Commands.CmdSwitchConstraintsGlobal;
using PgCmdSwitchConstraintsGlobal = JALMEFEN.DbServices.Points.PgSql.Commands.CmdSwitchConstraintsGlobal;

namespace JALMEFEN.BulkInsert.Installer.SysUpdates
{
	public static class Notes
	{
		/// <summary>
		/// Table and column names for the note migration; most methods below spell the same names
		/// as literals, so changing a constant does not change those uses.
		/// </summary>
		private const string NoteTable = "Note";
		private const string NoteID = "NoteID";
		private const string OldNoteID = "oldNoteID";
		private const string NoteTable_ExternalKey = "ExternalKey";
		private const string NoteTable_NoteText = "NoteText";
		private const string NoteTable_NotePopupText = "NotePopupText";
		private const string NoteTable_GraphType = "GraphType";
		private const string NoteTable_EntityType = "EntityType";
		private const string NoteTable_CompanyMask = "CompanyMask";
		private const string NoteDocTable = "NoteDoc";
		private const string NoteDocTable_FileID = "FileID";
		private const string NoteDocTable_CompanyMask = "CompanyMask";
		private const string NoteIdMappingTableName = "NoteIdMapping";
		private const string NoteIdMapping_OldNoteId = "OldNoteID";
		private const string NoteIdMapping_NewNoteId = "NewNoteID";
		private const string NoteIdMapping_TableName = "TableName";
		private const string NoteIdMapping_CombinedKey = "CombinedKey";
		private const string NoteIdMapping_Index = "Cover_Index";

		/// <summary>
		/// A one-character string holding the NUL character (byte 0 decoded as ASCII), placed
		/// between key parts by GetCombinedKeyExpression.
		/// </summary>
		public static readonly string SEPARATOR = Encoding.ASCII.GetChars(new byte[1] { 0 })[0].ToString();

		/// <summary>
		/// Tables, matched case-insensitively, whose rows may share a NoteID; duplicate splitting
		/// and unique-index conversion skip them.
		/// </summary>
		public static readonly HashSet<string> TablesWithNonUniqueNoteId = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{
			"SYMapping",
			"NoteDoc",
			"SOOrderShipment",
			"CRActivityRelation",
			"SMPersonalData",
			"RMColumnHeader",
			"RMColumn",
			"GIWhere",
			"GIRelation",
			"GIOn",
			"GIGroupBy",
			"GISort",
			"GIFilter",
		};
		
		/// <summary>
		/// Returns the commands that turn Note.NoteID into a GUID primary-key column while keeping
		/// the integer values in oldNoteID.
		/// </summary>
		public static List<CommandBase> ConvertMasterDataToGuid(PointDbmsBase point)
		{
			List<CommandBase> commands = new List<CommandBase>();
			TableHeader header = point.Schema.GetTable("Note");
			TableColumn column = header.getColumnByName("NoteID");
			// Added before the early return, so even an already converted schema yields this
			// single command.
			commands.Add(new CmdServiceReloadMaxCompany());
			if (column.Type == SqlDbType.UniqueIdentifier)
			{
				return commands;
			}
			TableColumn oldNoteIdColumn = header.getColumnByName("oldNoteID");
			if (oldNoteIdColumn != null)
			{
				// A leftover oldNoteID column is dropped first because the rename below reuses
				// that name.
				commands.Add(new CmdColumnDrop
				{
					Name = "oldNoteID",
					TableName = header.Name
				});
			}
			// On MySQL a NoteID that has a default gets it dropped, then a default is created from
			// a copy with type None and raw value "-1"; the constraint name is set on the schema
			// column, not on the copy.
			if (column.Default.Type != DefaultValueType.None && point.Platform.HasFlag(DbmsPlatform.MySQL))
			{
				TableColumn definition = TableColumn.copyOf(column);
				definition.Default.RawValue = "-1";
				definition.Default.Type = DefaultValueType.None;
				commands.Add(new CmdColumnDefaultDrop("Note", definition));
				column.Default.ConstraintName = "DF__Note__OldID";
				commands.Add(new CmdColumnDefaultCreate
				{
					Column = definition,
					TableName = header.Name
				});
			}
			TableColumn companyNoteIdColumn = header.getColumnByName("CompanyNoteID");
			if (companyNoteIdColumn != null)
			{
				commands.Add(new CmdColumnDrop
				{
					Name = companyNoteIdColumn.Name,
					TableName = header.Name
				});
			}
			// The current primary key is dropped before NoteID is renamed; a new key on (NoteID,
			// CompanyID) is created as the last step.
			TableIndex primaryKey = header.GetPrimaryKey();
			commands.Add(new CmdIndexDrop("Note", primaryKey));
			// The renamed column keeps the integer values, is nullable and has no default;
			// referrer updates join on it.
			TableColumn oldNoteIdDefinition = TableColumn.copyOf(column, "oldNoteID");
			oldNoteIdDefinition.IsNullable = true;
			oldNoteIdDefinition.Default.Type = DefaultValueType.None;
			commands.Add(new CmdColumnAlter
			{
				ColumnName = NoteID,
				TableName = "Note",
				definition = oldNoteIdDefinition
			});
			// The new NoteID is not nullable and defaults to a new UUID, so existing rows need a
			// value when the column is added.
			TableColumn guidDefinition = TableColumn.copyOf(column);
			guidDefinition.IsNullable = false;
			guidDefinition.Type = SqlDbType.UniqueIdentifier;
			guidDefinition.Default.Type = DefaultValueType.NewUuid;
			commands.Add(new CmdColumnCreate(header, point.DbmsVersion)
			{
				definition = guidDefinition
			});
			// On PostgreSQL the rows also get an explicit UUID update, plus an index on oldNoteID
			// marked denormalized, on the column the referrer updates join on.
			if (point.Platform.HasFlag(DbmsPlatform.PostgreSQL))
			{
				commands.Add(new CmdUpdate(header.Name).set(NoteID, Yaql.newUuid()));
				TableIndex tempIndex = TableIndex.key("IX_Note_oldNoteId_tempUpdate", "oldNoteID");
				tempIndex.Status = TableEntityStatus.denormalized;
				commands.Add(new CmdIndexCreate(tempIndex, "Note"));
			}
			TableIndex newPrimaryKey = TableIndex.primaryKey(null, NoteID, "CompanyID");
			commands.Add(new CmdIndexCreate(newPrimaryKey, header.Name));
			return commands;
		}

		/// <summary>
		/// For each table other than Note, swaps every bigint column that refers to a note for a
		/// GUID column filled from Note by matching the old integer ids.
		/// </summary>
		public static List<CommandBase> ConvertReferrerDataToGuid(PointDbmsBase point)
		{
			List<CommandBase> commands = new List<CommandBase>();
			bool isMsSql = point.Scripter is MsSqlScripter;
			// Azure is only possible when the scripter is the MS SQL one; it changes how primary
			// and clustered indexes are handled below.
			bool isAzure = isMsSql && (point.Scripter as MsSqlScripter).Engine == SqlServerEngineEdition.Azure;
			foreach (TableHeader table in point.Schema)
			{
				if (!"Note".Equals(table.Name, StringComparison.OrdinalIgnoreCase) && !table.IsView)
				{
					// OrigRefId counts as a note reference only in these two tables.
					bool origRefId_holdsNoteId = table.Name.Equals("PMTran", StringComparison.OrdinalIgnoreCase) || table.Name.Equals("ContractItemUsage", StringComparison.OrdinalIgnoreCase);
					// Selected columns are bigint, do not start with "old" (a column already
					// renamed is never picked again), and are named NoteID, end with refNoteID, or
					// are OrigRefId where that holds a note id.
					List<TableColumn> noteIdColumns = table.Columns.Where((TableColumn col) => col.Type == SqlDbType.BigInt && !col.Name.StartsWith("old") && (col.Name.EndsWith("refNoteID", StringComparison.OrdinalIgnoreCase) || col.Name.Equals(NoteID, StringComparison.OrdinalIgnoreCase) || ("OrigRefId".Equals(col.Name, StringComparison.OrdinalIgnoreCase) && origRefId_holdsNoteId))).ToList();
					if (noteIdColumns.Count == 0)
					{
						continue;
					}
					bool hasCompanyId = table.HasCompanyId();
					// Indexes touching any selected column, as key or as MS SQL included column,
					// are captured before the columns change.
					List<TableIndex> indices = table.Indices.Where((TableIndex ix) => ix.Columns.Select((TableIndexOnColumn c) => c.Name).Intersect(noteIdColumns.Select((TableColumn c) => c.Name)).Any() || (ix.mssqlIncludedColumns != null && ix.mssqlIncludedColumns.Intersect(noteIdColumns.Select((TableColumn c) => c.Name)).Any())).ToList();
					List<TableColumn> obsoleteColumns = new List<TableColumn>();
					// The clone models the physical layout after the column steps and is used only
					// when the whole table must be rebuilt.
					TableHeader clone = table.GetL2Clone();
					bool removeOldIndices;
					foreach (TableColumn column in noteIdColumns)
					{
						// The integer column is renamed with an "old" prefix, e.g. RefNoteID
						// becomes oldRefNoteID, and is dropped later.
						TableColumn oldColumn = TableColumn.copyOf(column, "old" + column.Name);
						commands.Add(new CmdColumnAlter
						{
							ColumnName = column.Name,
							TableName = table.Name,
							definition = oldColumn
						});
						obsoleteColumns.Add(oldColumn);
						TableColumn guidColumn = TableColumn.copyOf(column, column.Name);
						// Both flags hold the original nullability; the new column is always
						// created nullable so it can be added before it has values.
						bool wasNullable = guidColumn.IsNullable;
						guidColumn.Type = SqlDbType.UniqueIdentifier;
						bool isNullable = guidColumn.IsNullable;
						guidColumn.IsNullable = true;
						guidColumn.Default.Type = DefaultValueType.None;
						// On MS SQL a column that was NOT NULL gets a NewUuid default as it is
						// created.
						if (!wasNullable & isMsSql)
						{
							guidColumn.Default.Type = DefaultValueType.NewUuid;
						}
						commands.Add(new CmdColumnCreate(table, point.DbmsVersion)
						{
							definition = guidColumn,
							DefaultsCreation = DefaultScriptingMethod.always
						});
						// Rows are matched to Note by old integer id; ids of 0 or less never
						// match, and CompanyID must also match when the table has it.
						YaqlCondition joinCondition = Yaql.and(Yaql.eq(YaqlExtensionsForTableNames.column("t", oldColumn), YaqlExtensionsForTableNames.column("n", "oldNoteID")), Yaql.gt(YaqlExtensionsForTableNames.column("n", "oldNoteID"), 0));
						if (hasCompanyId)
						{
							joinCondition = Yaql.and(joinCondition, Yaql.eq(YaqlExtensionsForTableNames.column("t", "CompanyID"), YaqlExtensionsForTableNames.column("n", "CompanyID")));
						}
						commands.Add(new CmdUpdate(table.Name, "t").set(guidColumn.Name, YaqlExtensionsForTableNames.column("n", NoteID)).innerJoin("Note", "n", joinCondition));
						// Columns that were NOT NULL get fresh UUIDs on rows with no matching
						// note, so no nulls remain.
						if (!wasNullable)
						{
							commands.Add(new CmdUpdate(table.Name).set(guidColumn.Name, Yaql.newUuid()).where(Yaql.isNull(Yaql.column(guidColumn.Name))));
						}
						// Example: columns [CompanyID, RefNoteID, Descr] give header [CompanyID,
						// RefNoteID(GUID), Descr] and clone [CompanyID, oldRefNoteID, Descr,
						// RefNoteID(GUID)].
						int index = table.IndexOfColumn(column.Name);
						table.Columns.Remove(column);
						clone.Columns.Remove(column);
						clone.Columns.Insert(index, oldColumn);
						clone.Columns.Add(guidColumn);
						// The header copy is NOT NULL again if the source column was, even though
						// the physical column stays nullable.
						TableColumn headerColumn = guidColumn.ShallowCopy();
						if (!isNullable)
						{
							headerColumn.IsNullable = false;
						}
						table.Columns.Insert(index, headerColumn);
					}
					removeOldIndices = true;
					foreach (TableIndex affectedIndex in indices)
					{
						// On Azure a primary or clustered index stops the loop; the table is then
						// rebuilt from the clone instead of dropping columns.
						bool wasClusteredOrPK = affectedIndex.IsPrimaryKey || affectedIndex.IsClustered;
						if (isAzure && wasClusteredOrPK)
						{
							removeOldIndices = false;
							break;
						}
						commands.Add(new CmdIndexDrop(table.Name, affectedIndex));
						// Primary and clustered indexes are dropped here but not recreated; other
						// indexes are recreated from the same definition, now on GUID columns.
						if (!wasClusteredOrPK)
						{
							commands.Add(new CmdIndexCreate(affectedIndex, table));
						}
					}
					// Normal path: the old integer columns are dropped once their indexes are
					// gone.
					if (removeOldIndices)
					{
						commands.AddRange(obsoleteColumns.Select((TableColumn col) => new CmdColumnDrop
						{
							Name = col.Name,
							TableName = table.Name
						}));
						continue;
					}
					// Azure path: the table is rebuilt from the clone layout into the updated
					// header layout, keeping the old columns out.
					commands.AddRange(point.getDbKeeper().recreateTable(clone, table, point.isDbmsFullTextCapable()).ToList());
				}
			}
			return commands;
		}

		/// <summary>
		/// Gives each e-mail account without a note a new Note row and links it.
		/// </summary>
		public static IEnumerable<CommandBase> EnsureEmailAccountsHaveNotes(PointDbmsBase point)
		{
			return EnsureSomeAccountsHaveNotes(point, "EMailAccount", "EMailAccountID", "JALMEFEN.SM.EMailAccountMaint", "JALMEFEN.SM.EMailAccount");
		}

		/// <summary>
		/// Gives each business account without a note a new Note row and links it.
		/// </summary>
		public static IEnumerable<CommandBase> EnsureBAccountsHaveNotes(PointDbmsBase point)
		{
			return EnsureSomeAccountsHaveNotes(point, "BAccount", "BAccountID", "JALMEFEN.Objects.CR.BusinessAccountMaint", "JALMEFEN.Objects.CR.BAccountR");
		}

		/// <summary>
		/// Lazy iterator: rows lacking NoteID are read on first enumeration, not when called. Each
		/// row yields a Note insert with empty text and the given graph and entity type, then an
		/// update linking the row; row[0] is CompanyID and row[1] the id column, following
		/// keyColumns.
		/// </summary>
		private static IEnumerable<CommandBase> EnsureSomeAccountsHaveNotes(PointDbmsBase point, string tableName, string idColumn, string graphName, string entityName)
		{
			TableHeader table = point.Schema.GetTable(tableName);
			List<YaqlScalar> keyColumns = new List<YaqlScalar>
			{
				Yaql.column("CompanyID"),
				Yaql.column(idColumn)
			};
			object[][] rowsWithoutNote = point.GetTable(table.Name, FileMode.Open).ReadRows(Yaql.isNull(Yaql.column("NoteID")), null, keyColumns).ToArray();
			List<YaqlColumn> noteColumns = new List<YaqlColumn>
			{
				new YaqlColumn("NoteID"),
				new YaqlColumn("CompanyID"),
				new YaqlColumn("NoteText"),
				new YaqlColumn("GraphType"),
				new YaqlColumn("EntityType")
			};
			YaqlScalar graphType = Yaql.constant(graphName, SqlDbType.Variant);
			YaqlScalar entityType = Yaql.constant(entityName, SqlDbType.Variant);
			foreach (object[] row in rowsWithoutNote)
			{
				// The GUID is made here, once per row, so the insert and the update use the same
				// value.
				YaqlScalar noteId = Yaql.constant(SequentialGuid.Generate(), SqlDbType.Variant);
				yield return new CmdInsert("Note")
				{
					Columns = noteColumns,
					FirstRow = 
					{
						noteId,
						Yaql.constant(row[0], SqlDbType.Variant),
						Yaql.emptyString,
						graphType,
						entityType
					}
				};
				yield return new CmdUpdate(table.Name).set("NoteID", noteId).where(Yaql.and(Yaql.eq(Yaql.column("CompanyID"), row[0]), Yaql.eq(Yaql.column(idColumn), row[1])));
			}
		}

		/// <summary>
		/// For every table with a nullable GUID NoteID, fills null NoteIDs with new UUIDs; row
		/// counts are queried right away while the list is built.
		/// </summary>
		public static List<CommandBase> EnsureAllRecordsHaveNoteIds(PointDbmsBase point)
		{
			List<CommandBase> commands = new List<CommandBase>();
			foreach (string tableName in point.SchemaReader.GetTableNames())
			{
				TableHeader table = point.Schema.GetTable(tableName);
				TableColumn colNoteId = table?.getColumnByName("NoteID");
				if (colNoteId == null || !colNoteId.IsNullable || colNoteId.Type != SqlDbType.UniqueIdentifier)
				{
					continue;
				}
				int? rowCount = point.executeScalar(new CmdScalar<int>
				{
					Query = new YaqlScalarQuery(new YaqlSchemaTable(tableName))
					{
						Column = new YaqlScalarAlilased(Yaql.count(Yaql.constant(1)))
					}
				});
				// Empty tables, or a count that comes back null, add no command.
				if (!rowCount.HasValue || rowCount.Value <= 0)
				{
					continue;
				}
				TableIndex[] indexes = null;
				// Above 100000 rows, indexes on NoteID are dropped before the update and recreated
				// after it; e.g. 250000 rows gives drop, update, create, while 5000 rows gives
				// only the update.
				if (rowCount.Value > 100000)
				{
					indexes = table.Indices.Where((TableIndex ix) => ix.Columns.Exists((TableIndexOnColumn c) => c.Name.Equals(colNoteId.Name)) || (ix.mssqlIncludedColumns != null && ix.mssqlIncludedColumns.Exists((string c) => c.Equals(colNoteId.Name)))).ToArray();
					commands.AddRange(indexes.Select((TableIndex ix) => new CmdIndexDrop(table.Name, ix)));
				}
				commands.Add(new CmdUpdate(table.Name)
				{
					AssignValues = 
					{
						{
							NoteID,
							Yaql.newUuid()
						}
					},
					Condition = Yaql.isNull(Yaql.column(NoteID))
				});
				if (indexes != null)
				{
					commands.AddRange(indexes.Select((TableIndex ix) => new CmdIndexCreate(ix, table.Name)));
				}
			}
			return commands;
		}
		
		/// <summary>
		/// Gives a new NoteID to every row that shares one within its table, keeping it on one row
		/// per group. A temporary mapping table records old id, new id, table and row key; updates
		/// read it, and Note and NoteDoc rows are copied under the new ids.
		/// </summary>
		public static List<CommandBase> GenerateValueForNullOrDuplicateNoteId(PointDbmsBase point)
		{
			// Null fills run first, so the grouping below only finds real duplicates.
			List<CommandBase> commands = EnsureAllRecordsHaveNoteIds(point);
			string noteIdMappingTableName = GetNoteIdMappingTableName(point.Schema);
			bool isMySql = point.Scripter.Dialect == SqlDialect.MySQL;
			List<CommandBase> mappingInserts = new List<CommandBase>();
			List<CommandBase> triggersOff = new List<CommandBase>();
			List<CommandBase> noteIdUpdates = new List<CommandBase>();
			List<CommandBase> triggersOn = new List<CommandBase>();
			YaqlColumn noteIdColumn = new YaqlColumn("NoteID");
			YaqlColumn companyIdColumn = new YaqlColumn("CompanyID");
			// HAVING clause: groups with more than one row and a non-null NoteID.
			YaqlCondition duplicateCondition = Yaql.and(Yaql.gt(Yaql.count(Yaql.constant(1)), 1), Yaql.isNotNull(noteIdColumn));
			YaqlScalarAlilased newUuidColumn = new YaqlScalarAlilased(Yaql.newUuid());
			YaqlColumn mapCompanyIdColumn = new YaqlColumn("CompanyID", "m");
			YaqlColumn mapOldNoteIdColumn = new YaqlColumn("OldNoteID", "m");
			YaqlColumn mapNewNoteIdColumn = new YaqlColumn("NewNoteID", "m");
			YaqlColumn mapTableNameColumn = new YaqlColumn("TableName", "m");
			YaqlColumn mapCombinedKeyColumn = new YaqlColumn("CombinedKey", "m");
			YaqlSchemaTable mappingTable = new YaqlSchemaTable(noteIdMappingTableName, "m");
			List<YaqlColumn> mappingColumns = new List<YaqlColumn>
			{
				new YaqlColumn("OldNoteID"),
				new YaqlColumn("NewNoteID"),
				new YaqlColumn("TableName"),
				new YaqlColumn("CombinedKey")
			};
			YaqlColumn rowNoteIdColumn = new YaqlColumn("NoteID", "t");
			YaqlColumn rowCompanyIdColumn = new YaqlColumn("CompanyID", "t");
			// Aliases: gr is a duplicate group, t a table row, subT the row-key subquery, m the
			// mapping table.
			YaqlCondition sameCompanyId = CompanyIdEquals("t", "gr");
			YaqlCondition sameNoteId = NoteIdEquals("t", "gr");
			foreach (string tableName in point.Schema.GetTableNames())
			{
				TableHeader header = point.Schema.GetTable(tableName);
				int noteIdPosition = header.IndexOfColumn(ColumnRole.NoteId);
				// Skipped: Note itself, views, tables without a GUID NoteID, tables listed as
				// non-unique, and tables whose NoteID is already guarded by a unique index on only
				// NoteID and CompanyID.
				if ("Note".Equals(header.Name, StringComparison.OrdinalIgnoreCase) || header.IsView || noteIdPosition < 0 || header.Columns[noteIdPosition].Type != SqlDbType.UniqueIdentifier || TablesWithNonUniqueNoteId.Contains(header.Name) || header.Indices.Any((TableIndex inx) => inx.IsUnique && inx.Columns.All((TableIndexOnColumn c) => c.Name.Equals("NoteID", StringComparison.OrdinalIgnoreCase) || c.Name.Equals("CompanyID", StringComparison.OrdinalIgnoreCase))))
				{
					continue;
				}
				bool hasCompanyId = header.HasCompanyId();
				// Rows are identified by the primary key, else the first unique index, else all
				// columns but binary, varbinary and timestamp; NoteID and CompanyID are always
				// removed.
				TableIndex primaryKey = header.GetPrimaryKey() ?? header.Indices.FirstOrDefault((TableIndex i) => i.IsUnique);
				List<string> keyColumns = (primaryKey?.Columns.Select((TableIndexOnColumn c) => c.Name) ?? (from c in header.Columns
					where c.Type != SqlDbType.Binary && c.Type != SqlDbType.VarBinary && c.Type != SqlDbType.Timestamp
					select c.Name)).Where((string c) => !c.Equals("NoteID", StringComparison.OrdinalIgnoreCase) && !c.Equals("CompanyID", StringComparison.OrdinalIgnoreCase)).ToList();
				// A table with nothing left to tell its rows apart cannot be mapped and is
				// skipped.
				if (!keyColumns.Any())
				{
					continue;
				}
				YaqlScalarAlilased[] keyScalars = new YaqlScalarAlilased[keyColumns.Count];
				for (int i = 0; i < keyColumns.Count; i++)
				{
					YaqlScalar scalar = new YaqlColumn(keyColumns[i]);
					// Columns flagged as originally text are ordered as NVARCHAR.
					if (header.getColumnByName(keyColumns[i]).IsOriginallyText)
					{
						scalar = Yaql.convert(scalar, SqlDbType.NVarChar, -1);
					}
					keyScalars[i] = new YaqlScalarAlilased(scalar);
				}
				YaqlScalar mappedTableName = Yaql.constant(tableName, SqlDbType.Variant);
				YaqlScalar combinedKeyExpression = GetCombinedKeyExpression(keyColumns, "t", header);
				CmdInsert cmdInsert = new CmdInsert(new YaqlSchemaTable(noteIdMappingTableName));
				if (hasCompanyId)
				{
					cmdInsert.Columns.Add(new YaqlColumn("CompanyID"));
				}
				cmdInsert.Columns.AddRange(mappingColumns);
				YaqlTableQuery duplicateGroups = new YaqlTableQuery(new YaqlSchemaTable(tableName), (List<YaqlJoin>)null, "gr");
				if (hasCompanyId)
				{
					duplicateGroups.Columns.Add(companyIdColumn);
					duplicateGroups.GroupBy.Add(companyIdColumn);
				}
				duplicateGroups.Columns.Add(noteIdColumn);
				duplicateGroups.GroupBy.Add(noteIdColumn);
				duplicateGroups.HavingRestriction = duplicateCondition;
				YaqlTableQuery mappingSource = new YaqlTableQuery(duplicateGroups);
				if (hasCompanyId)
				{
					mappingSource.Columns.Add(rowCompanyIdColumn);
				}
				mappingSource.Columns.Add(rowNoteIdColumn);
				mappingSource.Columns.Add(newUuidColumn);
				mappingSource.Columns.Add(new YaqlScalarAlilased(mappedTableName));
				// The stored key is cut to 398 characters to fit the CombinedKey column, except on
				// MySQL.
				mappingSource.Columns.Add(new YaqlScalarAlilased(isMySql ? combinedKeyExpression : Yaql.substring(combinedKeyExpression, Yaql.constant(1), Yaql.constant(398))));
				// Finds the combined key of the first row of the group in key order; that row
				// keeps the old NoteID.
				YaqlScalarQuery firstKeyQuery = new YaqlScalarQuery(new YaqlSchemaTable(tableName, "subT"));
				firstKeyQuery.Column = new YaqlScalarAlilased(GetCombinedKeyExpression(keyColumns, "subT", header));
				firstKeyQuery.Condition = NoteIdEquals("subT", "gr");
				if (hasCompanyId)
				{
					firstKeyQuery.Condition = Yaql.and(CompanyIdEquals("subT", "gr"), firstKeyQuery.Condition);
				}
				firstKeyQuery.OrderBy.AddRange(keyScalars.Select((YaqlScalarAlilased c) => new YaqlOrderByScalar
				{
					Scalar = c.Scalar,
					IsAsc = true
				}));
				// Example: rows keyed A, B and C share NoteID X; B and C each get a mapping row
				// from X to a new UUID, A does not. On MySQL keys are compared as bytes, not under
				// collation.
				YaqlCondition rowCondition = Yaql.and(sameNoteId, Yaql.ne(Binary(combinedKeyExpression, isMySql), Binary(firstKeyQuery, isMySql)));
				if (hasCompanyId)
				{
					rowCondition = Yaql.and(sameCompanyId, rowCondition);
				}
				mappingSource.Joins.Add(new YaqlJoinCommon(new YaqlSchemaTable(tableName, "t"))
				{
					Join = YaqlJoinType.CROSS,
					Condition = rowCondition
				});
				cmdInsert.Source = mappingSource;
				mappingInserts.Add(cmdInsert);
				// Only triggers are switched; indexes and other constraints stay active during the
				// update.
				CmdSwitchConstraintsOnTable triggersOffCommand = CmdSwitchConstraintsOnTable.Off(header);
				triggersOffCommand.AffectIndices = false;
				triggersOffCommand.AffectOtherConstraints = false;
				triggersOffCommand.AffectTriggers = true;
				triggersOff.Add(triggersOffCommand);
				CmdUpdate cmdUpdate = new CmdUpdate(new YaqlSchemaTable(tableName));
				cmdUpdate.AssignValues.Add(NoteID, mapNewNoteIdColumn);
				// A row is updated when the mapping has its table name, its old NoteID and its
				// key, and also its CompanyID when the table has one.
				YaqlCondition updateCondition = Yaql.and(Yaql.eq(mapOldNoteIdColumn, new YaqlColumn("NoteID", tableName)), Yaql.eq(mapTableNameColumn, mappedTableName));
				YaqlCondition keyMatch;
				// A single int key is matched by converting the stored key back to int, instead of
				// rebuilding the text key.
				if (keyColumns.Count == 1 && header.getColumnByName(keyColumns.First()).Type == SqlDbType.Int)
				{
					keyMatch = Yaql.eq(Yaql.convert(mapCombinedKeyColumn, SqlDbType.Int), new YaqlColumn(keyColumns.First(), tableName));
				}
				else
				{
					keyMatch = Yaql.eq(Binary(mapCombinedKeyColumn, isMySql), Binary(GetCombinedKeyExpression(keyColumns, tableName, header), isMySql));
				}
				updateCondition = Yaql.and(updateCondition, keyMatch);
				if (hasCompanyId)
				{
					updateCondition = Yaql.and(Yaql.eq(mapCompanyIdColumn, new YaqlColumn("CompanyID", tableName)), updateCondition);
				}
				cmdUpdate.Joins.Add(new YaqlJoinCommon(mappingTable)
				{
					Join = YaqlJoinType.CROSS,
					Condition = updateCondition
				});
				cmdUpdate.ValidateMainTable(point.Schema);
				noteIdUpdates.Add(cmdUpdate);
				CmdSwitchConstraintsOnTable triggersOnCommand = CmdSwitchConstraintsOnTable.On(header);
				triggersOnCommand.AffectIndices = false;
				triggersOnCommand.AffectOtherConstraints = false;
				triggersOnCommand.AffectTriggers = true;
				triggersOn.Add(triggersOnCommand);
			}
			// Nothing below runs unless at least one table qualified.
			if (mappingInserts.Any())
			{
				// CompanyID is nullable because tables without it insert no value there.
				CmdTableCreate cmdTableCreate = new CmdTableCreate(noteIdMappingTableName, point.DbmsVersion);
				TableColumn[] mappingTableColumns = new TableColumn[5]
				{
					new TableColumn("CompanyID")
					{
						Type = SqlDbType.Int,
						IsNullable = true
					},
					new TableColumn("OldNoteID")
					{
						Type = SqlDbType.UniqueIdentifier,
						IsNullable = false
					},
					new TableColumn("NewNoteID")
					{
						Type = SqlDbType.UniqueIdentifier,
						IsNullable = false
					},
					new TableColumn("TableName")
					{
						Type = SqlDbType.VarChar,
						IsNullable = false,
						Size = 100
					},
					new TableColumn("CombinedKey")
					{
						Type = SqlDbType.NVarChar,
						IsNullable = false,
						Size = 398
					}
				};
				cmdTableCreate.Columns.AddRange(mappingTableColumns);
				commands.Add(cmdTableCreate);
				TableIndex coverIndex;
				// MS SQL carries NewNoteID as an included column; other dialects put it in the key
				// and index only the first 190 characters of CombinedKey.
				if (point.Scripter.Dialect == SqlDialect.MsSql)
				{
					coverIndex = TableIndex.key("Cover_Index", "CompanyID", "OldNoteID", "TableName", "CombinedKey");
					coverIndex.mssqlIncludedColumns = new List<string>
					{
						"NewNoteID"
					};
				}
				else
				{
					coverIndex = TableIndex.key("Cover_Index", "CompanyID", "OldNoteID", "TableName", "CombinedKey", "NewNoteID");
					coverIndex.Columns[3].Width = 190;
				}
				// The index is built after the mapping rows are inserted, before the updates read
				// them.
				commands.AddRange(mappingInserts);
				commands.Add(new CmdIndexCreate(coverIndex, noteIdMappingTableName));
				// Order: foreign-key and trigger switches off, NoteID updates, switches on; both
				// the MySQL and PostgreSQL global switches are added.
				MySqlCmdSwitchConstraintsGlobal switchOff = MySqlCmdSwitchConstraintsGlobal.Off;
				switchOff.AffectsUniqueIndexes = false;
				switchOff.AffectsForeigns = true;
				MySqlCmdSwitchConstraintsGlobal switchOn = MySqlCmdSwitchConstraintsGlobal.On;
				switchOn.AffectsUniqueIndexes = false;
				switchOn.AffectsForeigns = true;
				commands.Add(switchOff);
				commands.Add(PgCmdSwitchConstraintsGlobal.Off);
				commands.AddRange(triggersOff);
				commands.AddRange(noteIdUpdates);
				commands.Add(switchOn);
				commands.Add(PgCmdSwitchConstraintsGlobal.On);
				commands.AddRange(triggersOn);
				// Each mapping row whose CompanyID and old NoteID match a Note row copies that
				// note under the new id; the LEFT join with a non-null NewNoteID keeps only
				// matched rows.
				YaqlCondition noteJoinCondition = Yaql.and(Yaql.eq(mapCompanyIdColumn, new YaqlColumn("CompanyID", "n")), Yaql.eq(mapOldNoteIdColumn, new YaqlColumn("NoteID", "n")));
				YaqlCondition hasNewNoteId = Yaql.isNotNull(mapNewNoteIdColumn);
				CmdInsert noteCopy = new CmdInsert(new YaqlSchemaTable("Note"));
				noteCopy.Columns = new string[8] { "CompanyID", "ExternalKey", "NoteText", "NotePopupText", "GraphType", "EntityType", "CompanyMask", "NoteID" }.Select((string c) => new YaqlColumn(c)).ToList();
				YaqlTableQuery noteCopySource = new YaqlTableQuery(new YaqlSchemaTable("Note", "n"));
				noteCopySource.Columns.AddRange(new string[7] { "CompanyID", "ExternalKey", "NoteText", "NotePopupText", "GraphType", "EntityType", "CompanyMask" }.Select((string c) => new YaqlScalarAlilased(new YaqlColumn(c, "n"))));
				noteCopySource.Columns.Add(mapNewNoteIdColumn);
				noteCopySource.Joins.Add(new YaqlJoinCommon(mappingTable)
				{
					Join = YaqlJoinType.LEFT,
					Condition = noteJoinCondition
				});
				noteCopySource.Condition = hasNewNoteId;
				noteCopy.Source = noteCopySource;
				commands.Add(noteCopy);
				// NoteDoc links are copied the same way, so the new note ids keep their files.
				CmdInsert noteDocCopy = new CmdInsert(new YaqlSchemaTable("NoteDoc"));
				noteDocCopy.Columns = new string[4] { "CompanyID", "FileID", "CompanyMask", "NoteID" }.Select((string c) => new YaqlColumn(c)).ToList();
				YaqlTableQuery noteDocCopySource = new YaqlTableQuery(new YaqlSchemaTable("NoteDoc", "n"));
				noteDocCopySource.Columns.AddRange(new string[3] { "CompanyID", "FileID", "CompanyMask" }.Select((string c) => new YaqlScalarAlilased(new YaqlColumn(c, "n"))));
				noteDocCopySource.Columns.Add(mapNewNoteIdColumn);
				noteDocCopySource.Joins.Add(new YaqlJoinCommon(mappingTable)
				{
					Join = YaqlJoinType.LEFT,
					Condition = noteJoinCondition
				});
				noteDocCopySource.Condition = hasNewNoteId;
				noteDocCopy.Source = noteDocCopySource;
				commands.Add(noteDocCopy);
				// The mapping table is temporary and dropped once the copies are made.
				commands.Add(new CmdTableDrop(noteIdMappingTableName));
			}
			return commands;
		}

		/// <summary>
		/// Equality of NoteID between two aliased tables.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static YaqlCondition NoteIdEquals(string leftAlias, string rightAlias)
		{
			return Yaql.eq(new YaqlColumn("NoteID", leftAlias), new YaqlColumn("NoteID", rightAlias));
		}

		/// <summary>
		/// Equality of CompanyID between two aliased tables.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static YaqlCondition CompanyIdEquals(string leftAlias, string rightAlias)
		{
			return Yaql.eq(new YaqlColumn("CompanyID", leftAlias), new YaqlColumn("CompanyID", rightAlias));
		}

		/// <summary>
		/// On MySQL wraps the value as VARBINARY so comparisons are byte-exact; other dialects get
		/// it unchanged.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static YaqlScalar Binary(YaqlScalar param, bool isMySql)
		{
			return isMySql ? Yaql.convert(param, SqlDbType.VarBinary) : param;
		}

		/// <summary>
		/// Joins key columns into one text value with SEPARATOR between them: n keys give 2n-1
		/// parts, e.g. [A, B] gives coalesce(A,''), SEPARATOR, coalesce(B,'').
		/// </summary>
		private static YaqlScalar GetCombinedKeyExpression(List<string> keys, string tableAlias, TableHeader table)
		{
			YaqlScalar[] parts = new YaqlScalar[keys.Count * 2 - 1];
			for (int i = 0; i < keys.Count; i++)
			{
				YaqlScalar part = new YaqlColumn(keys[i], tableAlias);
				// Columns that cannot hold text, or that were originally text, are converted to
				// NVARCHAR before joining.
				if (!table.getColumnByName(keys[i]).canHoldText() || table.getColumnByName(keys[i]).IsOriginallyText)
				{
					part = Yaql.convert(part, SqlDbType.NVarChar, -1);
				}
				// Null parts become empty text so the concatenation itself never turns null.
				part = Yaql.coalesce(part, Yaql.constant(string.Empty, SqlDbType.Variant));
				parts[i * 2] = part;
				if (i < keys.Count - 1)
				{
					parts[i * 2 + 1] = Yaql.constant(SEPARATOR, SqlDbType.Variant);
				}
			}
			return Yaql.concat(parts);
		}

		/// <summary>
		/// Picks a name not in the schema: NoteIdMapping, then NoteIdMapping1, NoteIdMapping2; if
		/// the first two exist the result is NoteIdMapping2.
		/// </summary>
		private static string GetNoteIdMappingTableName(IDataSchema schema)
		{
			string name = "NoteIdMapping";
			int suffix = 1;
			while (schema.GetTable(name) != null)
			{
				name = "NoteIdMapping" + (suffix++).ToString(CultureInfo.InvariantCulture);
			}
			return name;
		}

		/// <summary>
		/// For each table with a GUID NoteID, rebuilds as unique its non-unique NoteID index,
		/// unless the table is listed as non-unique; nullability is not changed here.
		/// </summary>
		public static List<CommandBase> MakeNoteIdUniqueAndNotNull(PointDbmsBase point)
		{
			List<CommandBase> commands = new List<CommandBase>();
			foreach (TableHeader table in point.Schema)
			{
				if ("Note".Equals(table.Name, StringComparison.OrdinalIgnoreCase) || table.IsView)
				{
					continue;
				}

				int noteIdPosition = table.IndexOfColumn(ColumnRole.NoteId);
				if (noteIdPosition < 0)
				{
					continue;
				}

				TableColumn noteIdColumn = table.Columns[noteIdPosition];
				if (noteIdColumn.Type != SqlDbType.UniqueIdentifier)
				{
					continue;
				}

				TableIndex[] indices = table.Indices.Where((TableIndex ix) => ix.Columns.Exists((TableIndexOnColumn c) => c.Name.Equals(noteIdColumn.Name)) || (ix.mssqlIncludedColumns != null && ix.mssqlIncludedColumns.Exists((string c) => c.Equals(noteIdColumn.Name)))).ToArray();
				// Only the first index touching NoteID whose name ends with NoteID is considered;
				// other indexes are left as they are.
				TableIndex noteIdIndex = indices.FirstOrDefault((TableIndex ix) => ix.Name.EndsWith(NoteID, StringComparison.OrdinalIgnoreCase));
				bool haveToRecreateNoteIdIndex = noteIdIndex != null && !noteIdIndex.IsUnique && !TablesWithNonUniqueNoteId.Contains(table.Name);
				if (haveToRecreateNoteIdIndex)
				{
					commands.Add(new CmdIndexDrop(table.Name, noteIdIndex));
					TableIndex uniqueIndex = noteIdIndex.ShallowCopy();
					uniqueIndex.IsUnique = true;
					commands.Add(new CmdIndexCreate(uniqueIndex, table));
				}
			}

			return commands;
		}
	}
}
