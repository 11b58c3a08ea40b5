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
		/// The NUL character joins key parts, so ("a","bc") and ("ab","c") give different combined
		/// keys. Values that themselves contain NUL could still collide.
		/// </summary>
		public static readonly string SEPARATOR = Encoding.ASCII.GetChars(new byte[1] { 0 })[0].ToString();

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
		/// Turns Note.NoteID from an integer into a GUID. The integer is kept as oldNoteID so
		/// referrers can be remapped afterwards. Returns only a company reload when the column is
		/// already a GUID.
		/// </summary>
		public static List<CommandBase> ConvertMasterDataToGuid(PointDbmsBase point)
		{
			List<CommandBase> list = new List<CommandBase>();
			TableHeader header = point.Schema.GetTable("Note");
			TableColumn column = header.getColumnByName("NoteID");
			list.Add(new CmdServiceReloadMaxCompany());
			if (column.Type == SqlDbType.UniqueIdentifier)
			{
				return list;
			}
			TableColumn tableColumn = header.getColumnByName("oldNoteID");
			// A leftover oldNoteID column is dropped first, because the rename below reuses that
			// name.
			if (tableColumn != null)
			{
				list.Add(new CmdColumnDrop
				{
					Name = "oldNoteID",
					TableName = header.Name
				});
			}
			// On MySQL an existing default is dropped and recreated before the column is renamed.
			if (column.Default.Type != DefaultValueType.None && point.Platform.HasFlag(DbmsPlatform.MySQL))
			{
				TableColumn definition = TableColumn.copyOf(column);
				definition.Default.RawValue = "-1";
				definition.Default.Type = DefaultValueType.None;
				list.Add(new CmdColumnDefaultDrop("Note", definition));
				column.Default.ConstraintName = "DF__Note__OldID";
				list.Add(new CmdColumnDefaultCreate
				{
					Column = definition,
					TableName = header.Name
				});
			}
			TableColumn tableColumn2 = header.getColumnByName("CompanyNoteID");
			if (tableColumn2 != null)
			{
				list.Add(new CmdColumnDrop
				{
					Name = tableColumn2.Name,
					TableName = header.Name
				});
			}
			// The primary key covers NoteID, so it must be dropped before the column is renamed.
			// It is rebuilt on the new GUID column at the end.
			TableIndex primaryKey = header.GetPrimaryKey();
			list.Add(new CmdIndexDrop("Note", primaryKey));
			TableColumn definition2 = TableColumn.copyOf(column, "oldNoteID");
			definition2.IsNullable = true;
			definition2.Default.Type = DefaultValueType.None;
			list.Add(new CmdColumnAlter
			{
				ColumnName = NoteID,
				TableName = "Note",
				definition = definition2
			});
			TableColumn definition3 = TableColumn.copyOf(column);
			definition3.IsNullable = false;
			definition3.Type = SqlDbType.UniqueIdentifier;
			definition3.Default.Type = DefaultValueType.NewUuid;
			list.Add(new CmdColumnCreate(header, point.DbmsVersion)
			{
				definition = definition3
			});
			// On PostgreSQL, existing rows are filled with UUIDs explicitly. A temporary index on
			// oldNoteID is also added to speed up the joins from referrer tables.
			if (point.Platform.HasFlag(DbmsPlatform.PostgreSQL))
			{
				list.Add(new CmdUpdate(header.Name).set(NoteID, Yaql.newUuid()));
				TableIndex key = TableIndex.key("IX_Note_oldNoteId_tempUpdate", "oldNoteID");
				key.Status = TableEntityStatus.denormalized;
				list.Add(new CmdIndexCreate(key, "Note"));
			}
			TableIndex definition4 = TableIndex.primaryKey(null, NoteID, "CompanyID");
			list.Add(new CmdIndexCreate(definition4, header.Name));
			return list;
		}

		/// <summary>
		/// For every table with BIGINT NoteID, *refNoteID columns, or OrigRefId in PMTran and
		/// ContractItemUsage, this renames the column to old&lt;name&gt;, adds a GUID column, and
		/// fills it by joining Note on oldNoteID. Columns already starting with "old" are skipped.
		/// </summary>
		public static List<CommandBase> ConvertReferrerDataToGuid(PointDbmsBase point)
		{
			List<CommandBase> list = new List<CommandBase>();
			bool flag = point.Scripter is MsSqlScripter;
			bool flag2 = flag && (point.Scripter as MsSqlScripter).Engine == SqlServerEngineEdition.Azure;
			foreach (TableHeader table in point.Schema)
			{
				if (!"Note".Equals(table.Name, StringComparison.OrdinalIgnoreCase) && !table.IsView)
				{
					bool origRefId_holdsNoteId = table.Name.Equals("PMTran", StringComparison.OrdinalIgnoreCase) || table.Name.Equals("ContractItemUsage", StringComparison.OrdinalIgnoreCase);
					List<TableColumn> list2 = table.Columns.Where((TableColumn col) => col.Type == SqlDbType.BigInt && !col.Name.StartsWith("old") && (col.Name.EndsWith("refNoteID", StringComparison.OrdinalIgnoreCase) || col.Name.Equals(NoteID, StringComparison.OrdinalIgnoreCase) || ("OrigRefId".Equals(col.Name, StringComparison.OrdinalIgnoreCase) && origRefId_holdsNoteId))).ToList();
					if (list2.Count == 0)
					{
						continue;
					}
					bool overridden_id = table.HasCompanyId();
					List<TableIndex> indices = table.Indices.Where((TableIndex ix) => ix.Columns.Select((TableIndexOnColumn c) => c.Name).Intersect(list2.Select((TableColumn c) => c.Name)).Any() || (ix.mssqlIncludedColumns != null && ix.mssqlIncludedColumns.Intersect(list2.Select((TableColumn c) => c.Name)).Any())).ToList();
					List<TableColumn> indicesObsolete = new List<TableColumn>();
					TableHeader clone = table.GetL2Clone();
					bool removeOldIndices;
					foreach (TableColumn item in list2)
					{
						TableColumn definition = TableColumn.copyOf(item, "old" + item.Name);
						list.Add(new CmdColumnAlter
						{
							ColumnName = item.Name,
							TableName = table.Name,
							definition = definition
						});
						indicesObsolete.Add(definition);
						TableColumn tableColumn = TableColumn.copyOf(item, item.Name);
						bool flag3 = tableColumn.IsNullable;
						tableColumn.Type = SqlDbType.UniqueIdentifier;
						bool isNullable = tableColumn.IsNullable;
						// The column is added as nullable so it can be filled after creation. The
						// schema header still records the original NOT NULL.
						tableColumn.IsNullable = true;
						tableColumn.Default.Type = DefaultValueType.None;
						if (!flag3 & flag)
						{
							tableColumn.Default.Type = DefaultValueType.NewUuid;
						}
						list.Add(new CmdColumnCreate(table, point.DbmsVersion)
						{
							definition = tableColumn,
							DefaultsCreation = DefaultScriptingMethod.always
						});
						// Only positive old IDs are mapped. Zero or negative values leave the new
						// column NULL.
						YaqlCondition yaqlCondition = Yaql.and(Yaql.eq(YaqlExtensionsForTableNames.column("t", definition), YaqlExtensionsForTableNames.column("n", "oldNoteID")), Yaql.gt(YaqlExtensionsForTableNames.column("n", "oldNoteID"), 0));
						// In tables with CompanyID, the note must belong to the same company.
						if (overridden_id)
						{
							yaqlCondition = Yaql.and(yaqlCondition, Yaql.eq(YaqlExtensionsForTableNames.column("t", "CompanyID"), YaqlExtensionsForTableNames.column("n", "CompanyID")));
						}
						list.Add(new CmdUpdate(table.Name, "t").set(tableColumn.Name, YaqlExtensionsForTableNames.column("n", NoteID)).innerJoin("Note", "n", yaqlCondition));
						// For a NOT NULL column, rows that matched no note get a fresh UUID so the
						// column holds no NULLs.
						if (!flag3)
						{
							list.Add(new CmdUpdate(table.Name).set(tableColumn.Name, Yaql.newUuid()).where(Yaql.isNull(Yaql.column(tableColumn.Name))));
						}
						int index = table.IndexOfColumn(item.Name);
						table.Columns.Remove(item);
						clone.Columns.Remove(item);
						clone.Columns.Insert(index, definition);
						clone.Columns.Add(tableColumn);
						TableColumn tableColumn2 = tableColumn.ShallowCopy();
						if (!isNullable)
						{
							tableColumn2.IsNullable = false;
						}
						table.Columns.Insert(index, tableColumn2);
					}
					removeOldIndices = true;
					foreach (TableIndex item2 in indices)
					{
						bool wasClusteredOrPK = item2.IsPrimaryKey || item2.IsClustered;
						// On Azure SQL, a primary key or clustered index over these columns is not
						// dropped. The whole table is rebuilt from the clone instead, which
						// contains both old and new columns.
						if (flag2 && wasClusteredOrPK)
						{
							removeOldIndices = false;
							break;
						}
						list.Add(new CmdIndexDrop(table.Name, item2));
						// Ordinary indexes are recreated over the new GUID columns. A primary key
						// or clustered index is dropped and not recreated here.
						if (!wasClusteredOrPK)
						{
							list.Add(new CmdIndexCreate(item2, table));
						}
					}
					if (removeOldIndices)
					{
						list.AddRange(indicesObsolete.Select((TableColumn col) => new CmdColumnDrop
						{
							Name = col.Name,
							TableName = table.Name
						}));
						continue;
					}
					List<CommandBase> list3 = point.getDbKeeper().recreateTable(clone, table, point.isDbmsFullTextCapable()).ToList();
					list.AddRange(list3);
				}
			}
			return list;
		}

		public static IEnumerable<CommandBase> EnsureEmailAccountsHaveNotes(PointDbmsBase point)
		{
			return EnsureSomeAccountsHaveNotes(point, "EMailAccount", "EMailAccountID", "JALMEFEN.SM.EMailAccountMaint", "JALMEFEN.SM.EMailAccount");
		}

		public static IEnumerable<CommandBase> EnsureBAccountsHaveNotes(PointDbmsBase point)
		{
			return EnsureSomeAccountsHaveNotes(point, "BAccount", "BAccountID", "JALMEFEN.Objects.CR.BusinessAccountMaint", "JALMEFEN.Objects.CR.BAccountR");
		}

		/// <summary>
		/// Creates an empty note for each row with a NULL NoteID and links it by CompanyID and the
		/// row's ID column. Rows are read before any commands run.
		/// </summary>
		private static IEnumerable<CommandBase> EnsureSomeAccountsHaveNotes(PointDbmsBase point, string TableName, string idColumn, string graphName, string entityName)
		{
			TableHeader table = point.Schema.GetTable(TableName);
			List<YaqlScalar> list = new List<YaqlScalar>
			{
				Yaql.column("CompanyID"),
				Yaql.column(idColumn)
			};
			object[][] array = point.GetTable(table.Name, FileMode.Open).ReadRows(Yaql.isNull(Yaql.column("NoteID")), null, list).ToArray();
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
			foreach (object[] row in array)
			{
				// Each row gets its own GUID, used both in the Note insert and in the update that
				// links it.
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
		/// Only nullable GUID NoteID columns in non-empty tables are filled. Each NULL gets a new
		/// UUID.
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
				int? num = point.executeScalar(new CmdScalar<int>
				{
					Query = new YaqlScalarQuery(new YaqlSchemaTable(tableName))
					{
						Column = new YaqlScalarAlilased(Yaql.count(Yaql.constant(1)))
					}
				});
				if (!num.HasValue || num.Value <= 0)
				{
					continue;
				}
				TableIndex[] indexes = null;
				// Tables over 100000 rows have the indexes touching NoteID dropped before the mass
				// update and rebuilt after it.
				if (num.Value > 100000)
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
		/// Fills NULL NoteIDs, then gives every row that shares a NoteID with another row in the
		/// same table (and company) a new NoteID, with its own copy of the note and attachments.
		/// Tables in TablesWithNonUniqueNoteId are exempt.
		/// </summary>
		public static List<CommandBase> GenerateValueForNullOrDuplicateNoteId(PointDbmsBase point)
		{
			List<CommandBase> list = EnsureAllRecordsHaveNoteIds(point);
			string noteIdMappingTableName = GetNoteIdMappingTableName(point.Schema);
			bool isMySql = point.Scripter.Dialect == SqlDialect.MySQL;
			List<CommandBase> list2 = new List<CommandBase>();
			List<CommandBase> list3 = new List<CommandBase>();
			List<CommandBase> list4 = new List<CommandBase>();
			List<CommandBase> list5 = new List<CommandBase>();
			YaqlColumn column = new YaqlColumn("NoteID");
			YaqlColumn yaqlColumn = new YaqlColumn("CompanyID");
			// Only NoteID values shared by more than one row count as duplicates. NULLs were
			// filled by EnsureAllRecordsHaveNoteIds first.
			YaqlCondition condition = Yaql.and(Yaql.gt(Yaql.count(Yaql.constant(1)), 1), Yaql.isNotNull(column));
			YaqlScalarAlilased column2 = new YaqlScalarAlilased(Yaql.newUuid());
			YaqlColumn left = new YaqlColumn("CompanyID", "m");
			YaqlColumn right = new YaqlColumn("OldNoteID", "m");
			YaqlColumn right2 = new YaqlColumn("NewNoteID", "m");
			YaqlColumn left2 = new YaqlColumn("TableName", "m");
			YaqlColumn left3 = new YaqlColumn("CombinedKey", "m");
			YaqlSchemaTable table = new YaqlSchemaTable(noteIdMappingTableName, "m");
			List<YaqlColumn> source = new List<YaqlColumn>
			{
				new YaqlColumn("OldNoteID"),
				new YaqlColumn("NewNoteID"),
				new YaqlColumn("TableName"),
				new YaqlColumn("CombinedKey")
			};
			YaqlColumn left4 = new YaqlColumn("NoteID", "t");
			YaqlColumn left5 = new YaqlColumn("CompanyID", "t");
			YaqlCondition yaqlCondition = CompanyIdEquals("t", "gr");
			YaqlCondition yaqlCondition2 = NoteIdEquals("t", "gr");
			foreach (string tableName in point.Schema.GetTableNames())
			{
				TableHeader table2 = point.Schema.GetTable(tableName);
				int num = table2.IndexOfColumn(ColumnRole.NoteId);
				// Skipped tables are the Note table itself, views, tables without a GUID NoteID,
				// tables allowed to share NoteIDs, and tables that already have a unique index
				// made only of NoteID/CompanyID.
				if ("Note".Equals(table2.Name, StringComparison.OrdinalIgnoreCase) || table2.IsView || num < 0 || table2.Columns[num].Type != SqlDbType.UniqueIdentifier || TablesWithNonUniqueNoteId.Contains(table2.Name) || table2.Indices.Any((TableIndex inx) => inx.IsUnique && inx.Columns.All((TableIndexOnColumn c) => c.Name.Equals("NoteID", StringComparison.OrdinalIgnoreCase) || c.Name.Equals("CompanyID", StringComparison.OrdinalIgnoreCase))))
				{
					continue;
				}
				bool flag = table2.HasCompanyId();
				TableIndex primaryKey = table2.GetPrimaryKey() ?? table2.Indices.FirstOrDefault((TableIndex i) => i.IsUnique);
				// Rows are identified by the primary key, else the first unique index, else every
				// non-binary, non-timestamp column. NoteID and CompanyID are always excluded.
				List<string> list6 = (primaryKey?.Columns.Select((TableIndexOnColumn c) => c.Name) ?? (from c in table2.Columns
					where c.Type != SqlDbType.Binary && c.Type != SqlDbType.VarBinary && c.Type != SqlDbType.Timestamp
					select c.Name)).Where((string c) => !c.Equals("NoteID", StringComparison.OrdinalIgnoreCase) && !c.Equals("CompanyID", StringComparison.OrdinalIgnoreCase)).ToList();
				// Without any other column, duplicates cannot be told apart, so the table is left
				// as is.
				if (!list6.Any())
				{
					continue;
				}
				YaqlScalarAlilased[] array = new YaqlScalarAlilased[list6.Count];
				for (int i = 0; i < list6.Count; i++)
				{
					YaqlScalar scalar = new YaqlColumn(list6[i]);
					if (table2.getColumnByName(list6[i]).IsOriginallyText)
					{
						scalar = Yaql.convert(scalar, SqlDbType.NVarChar, -1);
					}
					array[i] = new YaqlScalarAlilased(scalar);
				}
				YaqlScalar mappedTableName = Yaql.constant(tableName, SqlDbType.Variant);
				YaqlScalar combinedKeyExpression = GetCombinedKeyExpression(list6, "t", table2);
				CmdInsert cmdInsert = new CmdInsert(new YaqlSchemaTable(noteIdMappingTableName));
				if (flag)
				{
					cmdInsert.Columns.Add(new YaqlColumn("CompanyID"));
				}
				cmdInsert.Columns.AddRange(source);
				YaqlTableQuery table3 = new YaqlTableQuery(new YaqlSchemaTable(tableName), (List<YaqlJoin>)null, "gr");
				if (flag)
				{
					table3.Columns.Add(yaqlColumn);
					table3.GroupBy.Add(yaqlColumn);
				}
				table3.Columns.Add(column);
				table3.GroupBy.Add(column);
				table3.HavingRestriction = condition;
				YaqlTableQuery yaqlTableQuery = new YaqlTableQuery(table3);
				if (flag)
				{
					yaqlTableQuery.Columns.Add(left5);
				}
				yaqlTableQuery.Columns.Add(left4);
				yaqlTableQuery.Columns.Add(column2);
				yaqlTableQuery.Columns.Add(new YaqlScalarAlilased(mappedTableName));
				// The stored key is cut to 398 characters to fit the CombinedKey NVARCHAR(398)
				// column. On MySQL it is stored uncut.
				yaqlTableQuery.Columns.Add(new YaqlScalarAlilased(isMySql ? combinedKeyExpression : Yaql.substring(combinedKeyExpression, Yaql.constant(1), Yaql.constant(398))));
				YaqlScalarQuery yaqlScalarQuery = new YaqlScalarQuery(new YaqlSchemaTable(tableName, "subT"));
				yaqlScalarQuery.Column = new YaqlScalarAlilased(GetCombinedKeyExpression(list6, "subT", table2));
				// The subquery picks the lowest key among rows sharing this NoteID (and
				// CompanyID), which decides which row keeps the old value.
				yaqlScalarQuery.Condition = NoteIdEquals("subT", "gr");
				YaqlScalarQuery yaqlScalarQuery2 = yaqlScalarQuery;
				if (flag)
				{
					yaqlScalarQuery2.Condition = Yaql.and(CompanyIdEquals("subT", "gr"), yaqlScalarQuery2.Condition);
				}
				yaqlScalarQuery2.OrderBy.AddRange(array.Select((YaqlScalarAlilased c) => new YaqlOrderByScalar
				{
					Scalar = c.Scalar,
					IsAsc = true
				}));
				// Within each duplicate group, only rows whose combined key differs from the
				// group's first key (ordered by key columns) are mapped. The first row keeps its
				// NoteID, and each other row gets its own new UUID.
				YaqlCondition yaqlCondition3 = Yaql.and(yaqlCondition2, Yaql.ne(Binary(combinedKeyExpression, isMySql), Binary(yaqlScalarQuery2, isMySql)));
				if (flag)
				{
					yaqlCondition3 = Yaql.and(yaqlCondition, yaqlCondition3);
				}
				yaqlTableQuery.Joins.Add(new YaqlJoinCommon(new YaqlSchemaTable(tableName, "t"))
				{
					Join = YaqlJoinType.CROSS,
					Condition = yaqlCondition3
				});
				cmdInsert.Source = yaqlTableQuery;
				list2.Add(cmdInsert);
				// Triggers are switched off for the NoteID rewrite and back on afterwards. Indexes
				// and other constraints are left untouched.
				CmdSwitchConstraintsOnTable item = CmdSwitchConstraintsOnTable.Off(table2);
				item.AffectIndices = false;
				item.AffectOtherConstraints = false;
				item.AffectTriggers = true;
				list3.Add(item);
				CmdUpdate cmdUpdate = new CmdUpdate(new YaqlSchemaTable(tableName));
				cmdUpdate.AssignValues.Add(NoteID, right2);
				YaqlCondition yaqlCondition4 = Yaql.and(Yaql.eq(right, new YaqlColumn("NoteID", tableName)), Yaql.eq(left2, mappedTableName));
				YaqlCondition right3;
				// A single INT key is matched by converting the stored text back to INT, not by
				// rebuilding the concatenated key for every row.
				if (list6.Count == 1 && table2.getColumnByName(list6.First()).Type == SqlDbType.Int)
				{
					right3 = Yaql.eq(Yaql.convert(left3, SqlDbType.Int), new YaqlColumn(list6.First(), tableName));
				}
				else
				{
					// On MySQL both sides are compared as VARBINARY, so the match is byte-exact
					// rather than governed by collation.
					right3 = Yaql.eq(Binary(left3, isMySql), Binary(GetCombinedKeyExpression(list6, tableName, table2), isMySql));
				}
				yaqlCondition4 = Yaql.and(yaqlCondition4, right3);
				if (flag)
				{
					yaqlCondition4 = Yaql.and(Yaql.eq(left, new YaqlColumn("CompanyID", tableName)), yaqlCondition4);
				}
				cmdUpdate.Joins.Add(new YaqlJoinCommon(table)
				{
					Join = YaqlJoinType.CROSS,
					Condition = yaqlCondition4
				});
				cmdUpdate.ValidateMainTable(point.Schema);
				list4.Add(cmdUpdate);
				CmdSwitchConstraintsOnTable item2 = CmdSwitchConstraintsOnTable.On(table2);
				item2.AffectIndices = false;
				item2.AffectOtherConstraints = false;
				item2.AffectTriggers = true;
				list5.Add(item2);
			}
			if (list2.Any())
			{
				CmdTableCreate cmdTableCreate = new CmdTableCreate(noteIdMappingTableName, point.DbmsVersion);
				TableColumn[] value = new TableColumn[5]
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
				cmdTableCreate.Columns.AddRange(value);
				list.Add(cmdTableCreate);
				TableIndex definition;
				if (point.Scripter.Dialect == SqlDialect.MsSql)
				{
					definition = TableIndex.key("Cover_Index", "CompanyID", "OldNoteID", "TableName", "CombinedKey");
					definition.mssqlIncludedColumns = new List<string>
					{
						"NewNoteID"
					};
				}
				else
				{
					definition = TableIndex.key("Cover_Index", "CompanyID", "OldNoteID", "TableName", "CombinedKey", "NewNoteID");
					// Outside SQL Server, NewNoteID becomes a key column instead of an included
					// column, and only the first 190 characters of CombinedKey are indexed.
					definition.Columns[3].Width = 190;
				}
				// Order matters here. The mapping table is created and filled before its covering
				// index is built. Constraints are switched off before the updates and on again
				// after them. Notes are copied only once the mapping exists. The mapping table is
				// dropped last.
				list.AddRange(list2);
				list.Add(new CmdIndexCreate(definition, noteIdMappingTableName));
				MySqlCmdSwitchConstraintsGlobal switchOff = MySqlCmdSwitchConstraintsGlobal.Off;
				switchOff.AffectsUniqueIndexes = false;
				switchOff.AffectsForeigns = true;
				MySqlCmdSwitchConstraintsGlobal switchOn = MySqlCmdSwitchConstraintsGlobal.On;
				switchOn.AffectsUniqueIndexes = false;
				switchOn.AffectsForeigns = true;
				list.Add(switchOff);
				list.Add(PgCmdSwitchConstraintsGlobal.Off);
				list.AddRange(list3);
				list.AddRange(list4);
				list.Add(switchOn);
				list.Add(PgCmdSwitchConstraintsGlobal.On);
				list.AddRange(list5);
				// Each mapped row gets a copy of the original note under its new NoteID, matched
				// on company and old NoteID. Requiring NewNoteID to be non-null turns the left
				// join into an inner one.
				YaqlCondition yaqlCondition5 = Yaql.and(Yaql.eq(left, new YaqlColumn("CompanyID", "n")), Yaql.eq(right, new YaqlColumn("NoteID", "n")));
				YaqlCondition condition2 = Yaql.isNotNull(right2);
				CmdInsert cmdInsert2 = new CmdInsert(new YaqlSchemaTable("Note"));
				cmdInsert2.Columns = new string[8] { "CompanyID", "ExternalKey", "NoteText", "NotePopupText", "GraphType", "EntityType", "CompanyMask", "NoteID" }.Select((string c) => new YaqlColumn(c)).ToList();
				YaqlTableQuery source2 = new YaqlTableQuery(new YaqlSchemaTable("Note", "n"));
				source2.Columns.AddRange(new string[7] { "CompanyID", "ExternalKey", "NoteText", "NotePopupText", "GraphType", "EntityType", "CompanyMask" }.Select((string c) => new YaqlScalarAlilased(new YaqlColumn(c, "n"))));
				source2.Columns.Add(right2);
				source2.Joins.Add(new YaqlJoinCommon(table)
				{
					Join = YaqlJoinType.LEFT,
					Condition = yaqlCondition5
				});
				source2.Condition = condition2;
				cmdInsert2.Source = source2;
				list.Add(cmdInsert2);
				// Attachments are copied the same way, so every new NoteID points to the same
				// files as the old one.
				CmdInsert cmdInsert3 = new CmdInsert(new YaqlSchemaTable("NoteDoc"));
				cmdInsert3.Columns = new string[4] { "CompanyID", "FileID", "CompanyMask", "NoteID" }.Select((string c) => new YaqlColumn(c)).ToList();
				YaqlTableQuery source3 = new YaqlTableQuery(new YaqlSchemaTable("NoteDoc", "n"));
				source3.Columns.AddRange(new string[3] { "CompanyID", "FileID", "CompanyMask" }.Select((string c) => new YaqlScalarAlilased(new YaqlColumn(c, "n"))));
				source3.Columns.Add(right2);
				source3.Joins.Add(new YaqlJoinCommon(table)
				{
					Join = YaqlJoinType.LEFT,
					Condition = yaqlCondition5
				});
				source3.Condition = condition2;
				cmdInsert3.Source = source3;
				list.Add(cmdInsert3);
				list.Add(new CmdTableDrop(noteIdMappingTableName));
			}
			return list;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static YaqlCondition NoteIdEquals(string leftAlias, string rightAliase)
		{
			return Yaql.eq(new YaqlColumn("NoteID", leftAlias), new YaqlColumn("NoteID", rightAliase));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static YaqlCondition CompanyIdEquals(string leftAlias, string rightAliase)
		{
			return Yaql.eq(new YaqlColumn("CompanyID", leftAlias), new YaqlColumn("CompanyID", rightAliase));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static YaqlScalar Binary(YaqlScalar param, bool isMySql)
		{
			return isMySql ? Yaql.convert(param, SqlDbType.VarBinary) : param;
		}

		private static YaqlScalar GetCombinedKeyExpression(List<string> keys, string tableAlias, TableHeader table)
		{
			// There is one slot per key and one separator between each pair, so 3 keys need 5
			// slots: k0, SEP, k1, SEP, k2.
			YaqlScalar[] array = new YaqlScalar[keys.Count * 2 - 1];
			for (int i = 0; i < keys.Count; i++)
			{
				YaqlScalar yaqlScalar = new YaqlColumn(keys[i], tableAlias);
				// Non-text key columns and columns that were originally text are converted to
				// NVARCHAR so the concatenation is string-typed on every dialect.
				if (!table.getColumnByName(keys[i]).canHoldText() || table.getColumnByName(keys[i]).IsOriginallyText)
				{
					yaqlScalar = Yaql.convert(yaqlScalar, SqlDbType.NVarChar, -1);
				}
				// A NULL part would make the whole concatenation NULL. It is replaced by an empty
				// string, so a NULL part and an empty part produce the same key.
				yaqlScalar = Yaql.coalesce(yaqlScalar, Yaql.constant(string.Empty, SqlDbType.Variant));
				array[i * 2] = yaqlScalar;
				if (i < keys.Count - 1)
				{
					array[i * 2 + 1] = Yaql.constant(SEPARATOR, SqlDbType.Variant);
				}
			}
			return Yaql.concat(array);
		}

		private static string GetNoteIdMappingTableName(IDataSchema schema)
		{
			string text = "NoteIdMapping";
			int num = 1;
			while (schema.GetTable(text) != null)
			{
				// This picks the first unused name: NoteIdMapping, then NoteIdMapping1,
				// NoteIdMapping2, and so on.
				text = "NoteIdMapping" + (num++).ToString(CultureInfo.InvariantCulture);
			}
			return text;
		}

		/// <summary>
		/// Makes the index named *NoteID unique, except in tables allowed to share NoteIDs. It
		/// assumes duplicates were already removed by GenerateValueForNullOrDuplicateNoteId.
		/// </summary>
		public static List<CommandBase> MakeNoteIdUniqueAndNotNull(PointDbmsBase point)
		{
			List<CommandBase> list = new List<CommandBase>();
			foreach (TableHeader table2 in point.Schema)
			{
				if ("Note".Equals(table2.Name, StringComparison.OrdinalIgnoreCase) || table2.IsView)
				{
					continue;
				}

				int num = table2.IndexOfColumn(ColumnRole.NoteId);
				if (num < 0)
				{
					continue;
				}

				TableColumn noteIdColumn = table2.Columns[num];
				if (noteIdColumn.Type != SqlDbType.UniqueIdentifier)
				{
					continue;
				}

				TableIndex[] indices = table2.Indices.Where((TableIndex ix) => ix.Columns.Exists((TableIndexOnColumn c) => c.Name.Equals(noteIdColumn.Name)) || (ix.mssqlIncludedColumns != null && ix.mssqlIncludedColumns.Exists((string c) => c.Equals(noteIdColumn.Name)))).ToArray();
				TableIndex noteIdIndex = indices.FirstOrDefault((TableIndex ix) => ix.Name.EndsWith(NoteID, StringComparison.OrdinalIgnoreCase));
				bool haveToRecreateNoteIdIndex = noteIdIndex != null && !noteIdIndex.IsUnique && !TablesWithNonUniqueNoteId.Contains(table2.Name);
				if (haveToRecreateNoteIdIndex)
				{
					list.Add(new CmdIndexDrop(table2.Name, noteIdIndex));
					TableIndex definition = noteIdIndex.ShallowCopy();
					definition.IsUnique = true;
					list.Add(new CmdIndexCreate(definition, table2));
				}
			}

			return list;
		}
	}
}
