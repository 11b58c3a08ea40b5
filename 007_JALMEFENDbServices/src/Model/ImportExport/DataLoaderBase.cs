/*
 * Writes imported or uploaded rows into a multi-company database, where rows carry a CompanyID
 * and, on some tables, a CompanyMask that gives other companies access. The delete, update,
 * insert, clone and reset methods build Yaql commands restricted by primary key and company, and
 * run them through the point with the shared context. When the target company has no row of its
 * own, they edit the CompanyMask of the row it reaches through the hierarchy instead. updateMasked
 * chains into insertMasked after removing the target's read-write bits from that inherited row, so
 * the company gets its own copy.
 */
namespace JALMEFEN.DbServices.Model.ImportExport
{
	using JALMEFEN.DbServices.Points.DbmsBase;
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using Commands.Data;
	using Entities;
	using JALMEFEN.Archiver;
	using JALMEFEN.DbServices.Model.DataSet;
	using JALMEFEN.DbServices.Points;
	using JALMEFEN.DbServices.QueryObjectModel;

	public abstract class DataLoaderBase
	{
		/// <summary>
		/// Shared by every command this class executes, including the insert that runs inside a
		/// separate session.
		/// </summary>
		protected internal virtual ExecutionContext context { get; } = new ExecutionContext(new SimpleExecutionObserver());
		protected const string inDbAlias = "inDb";
		protected const string inXmlAlias = "inXml";
		protected readonly PointDbmsBase point;
		/// <summary>
		/// Company tree loaded once in the constructor through point.getCompanies(true);
		/// getCompanyRestriction uses it, while the DB methods take their own hierarchy argument.
		/// </summary>
		protected readonly List<CompanyHeader> hierarchy;
		public readonly ExportTemplate Relations;

		protected DataLoaderBase(PointDbmsBase point, ExportTemplate relations)
		{
			this.point = point;
			hierarchy = point.getCompanies(true);
			Relations = relations;
		}

		// yaql helpers
		// ==========================

		/// <summary>
		/// Query existing data from db, where the row in relatedRecords specifies the source row to JOIN db row to
		/// </summary>
		public static YaqlTableQuery queryExistingRowsForRelation(PxDataRows relatedRecords, YaqlCondition joinCondition, string srcTableName)
		{
			// The joinCondition must refer to the alias inDb for the database table and inXml for
			// the in-memory rows; the inner join keeps only database rows that match some supplied
			// row.
			return new YaqlTableQuery(new YaqlSchemaTable(srcTableName, inDbAlias), new YaqlJoinCommon(
				new YaqlTableOfDataRows(relatedRecords) { Alias = inXmlAlias })
			{
				Join = YaqlJoinType.INNER,
				Condition = joinCondition
			}, null);
		}
		
		public YaqlCondition getCompanyRestriction(int? companyId, string tableName, bool includeParents = true)
		{
			var table = point.Schema.GetTable(tableName);
			// No restriction applies when the table lacks a company column or companyId is null;
			// parents are included only when requested and the table also has a CompanyMask.
			if (table.HasCompanyId() && companyId.HasValue)
			{
				return Yaql.companyIdEq(companyId.Value, hierarchy, includeParents && table.HasCompanyMask());
			}
			return Yaql.trueCondition;
		}

		// DB operations
		// ====================================
		public bool deleteMasked(string tableName, int targetCompany,
			List<CompanyHeader> hierarchy,
			string[] pkColumns, object[] pkValues, bool hasCompanyMask)
		{
			// First tries to delete the company's own row, matched on every primary key column
			// plus the target CompanyID.
			var cmd = new CmdDelete(tableName)
			{
				Condition = Yaql.and(
					Yaql.and(pkColumns.Select((s, i) => Yaql.eq(Yaql.column(s), pkValues[i]))),
					Yaql.companyIdEq(targetCompany, hasCompanyMask: hasCompanyMask)
				)
			};

			int r = point.executeSingleCommand(cmd, context);
			// More than one row means the key did not identify a single row; the exception is
			// raised after the command has already executed.
			if (r > 1)
				throw new InvalidOperationException("The delete operation has dropped more than one row!");
			if (r == 1)
				return true;
			else if (!hasCompanyMask)
				return false;


			// No own row was deleted, so on a masked table the row may be visible through the
			// hierarchy; the target's read-write bits are removed from its CompanyMask instead,
			// and the method returns true if any row changed.
			var maskUpdateCmd = new CmdUpdate(tableName)
			{
				AssignValues = { { "CompanyMask", YaqlCompanyMask.sub(targetCompany, ValrirexDb.MASK_READWRITE) } },
				Condition = Yaql.and(
					Yaql.and(pkColumns.Select((s, i) => Yaql.eq(Yaql.column(s), pkValues[i]))),
					Yaql.companyIdEq(targetCompany, hierarchy, hasCompanyMask, null, false)
			)
			};
			return (point.executeSingleCommand(maskUpdateCmd, context) >= 1);
		}

		public bool updateMasked(string tableName, int targetCompany,
	List<CompanyHeader> hierarchy, bool hasCompanyMask,
	object[] values, int[] pkIndices, List<TableColumn> columns,
	HashSet<string> selectiveUpdateColumns = null,
	bool updateParentCompanyMask = true,
	bool includeUniqueKeyFallback = true)
		{
			/** building UPDATE query *****/
			CmdUpdate updateCmd = new CmdUpdate(tableName);
			var restrictCondition = Yaql.trueCondition;

			// 2019R2: by default, if Row Identifying column violation is detected, we also include rows with
			// the same column values on key columns - thus imitating Import behavior.
			var uniqueKeys =
				!includeUniqueKeyFallback ? null : (this as DataUploader)?.GetUniqueIndicesBesidesPk(tableName);

			// Flattened, case-insensitive set of every column in any unique key, so the loop below
			// can record the values of those columns.
			var ukColumnSet =
				new HashSet<string>(uniqueKeys?.SelectMany(x => x) ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);

			var uniqueKeyColumnValues = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

			for (var c = 0; c < values.Length; c++)
			{
				var column = columns[c];
				string name = column.Name;
				object val = values[c];

				// The company columns, tstamp and identity Company* columns are never assigned;
				// company scoping comes from the condition built after the loop.
				if (name.Equals("CompanyMask", StringComparison.OrdinalIgnoreCase))
					continue;
				if (name.Equals("CompanyID", StringComparison.OrdinalIgnoreCase))
					continue;
				if (name.Equals("tstamp", StringComparison.OrdinalIgnoreCase))
					continue;
				if (column.Identity && name.StartsWith("Company", StringComparison.OrdinalIgnoreCase))
					continue;

				var reference = val as PxDataReference;
				// A reference must already hold its resolved value, such as a key generated when
				// the referenced row was inserted; otherwise the update stops with an exception.
				if (reference?.IsNewValueAssigned == true)
				{
					val = reference.GetNewValue();
				}
				else if (reference != null)
				{
					throw new InvalidOperationException("Update: the reference on " + tableName + ".'" + column.Name +
														"' column was not assigned a value yet!");
				}

				// Unwraps once more when the resolved value is itself a reference.
				if (val is PxDataReference dataReference)
					val = dataReference.GetNewValue();

				// Primary key columns go into the WHERE clause; other columns are assigned only
				// when no selective set was given or the set names them.
				if (Array.IndexOf(pkIndices, c) >= 0)
				{
					restrictCondition = Yaql.and(restrictCondition, Yaql.eq(Yaql.column(name), val));
				}
				else
				{
					if (selectiveUpdateColumns == null || selectiveUpdateColumns.Contains(name))
					{
						updateCmd.AssignValues.Add(name, Yaql.constant(val));
					}
				}

				if (ukColumnSet?.Contains(name) == true)
				{
					uniqueKeyColumnValues[name] = val;
				}
			}

			if (!updateCmd.AssignValues.Any())
			{
				// all columns are primary or restricted, nothing to update
				return true;
			}

			// Each unique key adds an OR branch, so a row matching the primary key or any full
			// unique key is updated. For example, key (A,B) gives pk OR (A = a AND B = b). Each
			// key column must have appeared in values, or the dictionary lookup throws.
			if (uniqueKeys != null && uniqueKeys.Any())
			{
				foreach (var columnList in uniqueKeys)
				{
					var columnCondition = Yaql.and(columnList.Select(
						column => Yaql.eq(Yaql.column(column), uniqueKeyColumnValues[column])
						));

					restrictCondition = Yaql.or(restrictCondition, columnCondition);
				}
			}

			updateCmd.Condition = Yaql.and(restrictCondition,
				Yaql.companyIdEq(targetCompany, hierarchy, hasCompanyMask, null, true));

			// working from the bottom of the tree upward

			/******* executing ****/
			if (point.executeSingleCommand(updateCmd, context) == 1)
				return true;
			// Exactly one updated row counts as success; zero or several rows on an unmasked table
			// mean failure.
			if (!hasCompanyMask)
				return false;
			// We are below 1st-level tenant. Try parent

			if (updateParentCompanyMask)
			{
				// Removes the target's read-write bits from the row it reaches through the
				// hierarchy and fails if none matches. After that, or when updateParentCompanyMask
				// is false, the full values are inserted as the target company's own row.
				CmdUpdate maskUpdateCmd = new CmdUpdate(tableName)
				{
					AssignValues = { { "CompanyMask", YaqlCompanyMask.sub(targetCompany, ValrirexDb.MASK_READWRITE) } },
					Condition = Yaql.and(restrictCondition,
						Yaql.companyIdEq(targetCompany, hierarchy, hasCompanyMask, null, false))
				};

				if (point.executeSingleCommand(maskUpdateCmd, context) == 0)
				{
					return false;
				}
			}
			// When we are here: the row is found in primary hierarchy
			return insertMasked(tableName, targetCompany, hierarchy, hasCompanyMask, values, pkIndices, columns);
		}

		public bool insertMasked(string tableName, int targetCompany,
			List<CompanyHeader> hierarchy,
			bool hasMask, object[] values, int[] pkIndices,
			List<TableColumn> columns
			)
		{
			CmdInsert insertCmd = new CmdInsert(tableName);
			// Handed to reference value generation; its ixColumnDbmsIdentity is read after the
			// insert to find the column that takes a DBMS identity.
			PxReferenceApplicationState state = new PxReferenceApplicationState
			{
			    columns = columns,
			    tableName = tableName,
			    point = point,
			    CompanyID = targetCompany
			};

			for (var c = 0; c < values.Length; c++)
			{
				var column = columns[c];
				string name = column.Name;
				object val = values[c];

				if (name.Equals("CompanyMask", StringComparison.OrdinalIgnoreCase))
					continue;
				if (name.Equals("CompanyID", StringComparison.OrdinalIgnoreCase))
					continue;
				if (name.Equals("tstamp", StringComparison.OrdinalIgnoreCase))
					continue;
				if (column.Identity && name.StartsWith("Company", StringComparison.OrdinalIgnoreCase))
					continue;

			    // Always true here, so every value is sent as a constant and the raw branch below
			    // is not taken.
			    var scalarIsConstant = true;
			    var reference = val as PxDataReference;
			    if (reference != null)
			    {
			        if (reference.IsNewValueAssigned)
			        {
			            val = reference.GetNewValue();
			        }
			        else
			        {
				        // An unassigned reference is asked to generate a value. A generated value
				        // is stored back on the reference, and without one the column is left out
				        // of the INSERT.
				        if (reference.GenerateValueToInsert(out val, state, c, PxDataRows.RowProjectionToStringStatic(values, pkIndices)))
					        reference.SetValueAssignedByDatabase(val);
					    else
					        val = null;

				    }
			    }
			    // A null value leaves the column out of the INSERT; an explicit NULL needs
			    // DBNull.Value, which is mapped to Yaql.@null.
			    if (val == null)
			    {
			        continue;
			    }
			    if (DBNull.Value.Equals(val))
			        val = Yaql.@null;

                insertCmd.AddColumnWithValue(new YaqlColumn(columns[c].Name), (scalarIsConstant ? Yaql.constant(val) : Yaql.raw(val as string)));
			}

			// CompanyID is always the target company, whatever the input row held, because the
			// loop skipped that column.
			insertCmd.AddColumnWithValue(new YaqlColumn("CompanyID"), Yaql.constant(targetCompany));


			// Company 1 rows on masked tables get a default mask granting read access, sized by
			// the highest company id, or 1 when getMaxCompanyId returns null.
			if (targetCompany == 1 & hasMask)
			{
				int maxComp = point.getMaxCompanyId() ?? 1;
				insertCmd.AddColumnWithValue<byte[]>(new YaqlColumn("CompanyMask"), ValrirexDb.GetDefaultCompanyMask(maxComp, ValrirexDb.MASK_READ));
			}

			int r;
			// The insert and getLastInsertId run on the same session, so the id read back belongs
			// to this insert; it is stored on the reference so that rows pointing to it can
			// resolve later.
			using (var session = point.createSession())
			{
				r = session.Point.executeSingleCommand(insertCmd, context);
				if (r > 0 && state.ixColumnDbmsIdentity >= 0)
				{
					(values[state.ixColumnDbmsIdentity] as PxDataReference).SetValueAssignedByDatabase(session.Point.getLastInsertId(tableName));
				}
			}
			return r > 0;
		}

		public bool cloneMasked(string tableName, int targetCompany,
			List<CompanyHeader> hierarchy, int[] pkIndices,
			object[] values, bool hasCompanyMask,
			List<TableColumn> columns
			)
		{
			// Cloning is an update with default options: all non-key columns are assigned, the
			// parent mask is split, and the unique-key fallback is on.
			return updateMasked(tableName, targetCompany,
				hierarchy, hasCompanyMask, values, pkIndices, columns);
		}

		public bool resetMasked(string tableName, int targetCompany,
			List<CompanyHeader> hierarchy,
			string[] pkColumns, object[] pkValues, bool hasCompanyMask)
		{
			// Removes the target company's own row, if any, and then grants the target read access
			// on the parent's row.
			var cmd = new CmdDelete(tableName)
			{
				Condition = Yaql.and(
					Yaql.and(pkColumns.Select((s, i) => Yaql.eq(Yaql.column(s), pkValues[i]))),
					Yaql.companyIdEq(targetCompany, hasCompanyMask: hasCompanyMask)
				)
			};

			if (point.executeSingleCommand(cmd, context) > 1)
				throw new InvalidOperationException("The delete operation has dropped more than one row!");

			// Unmasked tables return false even when a row was deleted.
			if (!hasCompanyMask)
				return false;

			var maskUpdateCmd = new CmdUpdate(tableName)
			{
				AssignValues = { { "CompanyMask", YaqlCompanyMask.add(targetCompany, ValrirexDb.MASK_READ) } },
			};

			// A company without a parent returns true right after the delete, since there is no
			// inherited row to grant read access on.
			int? companyParent = CompanyHeader.getParent(targetCompany, hierarchy);
			if (companyParent == null)
				return true;
			maskUpdateCmd.Condition = Yaql.and(
				Yaql.and(pkColumns.Select((s, i) => Yaql.eq(Yaql.column(s), pkValues[i]))),
				Yaql.companyIdEq(companyParent.Value, hierarchy, hasCompanyMask, null, false)
				);

			return (point.executeSingleCommand(maskUpdateCmd, context) >= 1);
		}
	}
}
