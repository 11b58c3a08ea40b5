/*
 * Turns parsed T-SQL nodes from ScriptDom into query and command objects, and runs EXISTS checks
 * through the database point. Each builder first wraps the FROM references and the target table in
 * a SourceTables. It takes that object's first table and joins, then maps each clause through the
 * shared ToYaql converter. A TOP expression is evaluated by the passed SqlExecutor visiting it,
 * and the value is then popped from the executor's VM data stack, so the expression must leave
 * exactly one value there. Unsupported node shapes raise CantEvaluateNodeException.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using JALMEFEN.DbServices.Commands.Data;
using JALMEFEN.DbServices.Model.Schema;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.QueryObjectModel;
using Microsoft.SqlServer.TransactSql.ScriptDom;

#nullable enable

namespace JALMEFEN.BulkInsert.ScriptExecutor;

public class DataEvaluator
{
	private readonly PointDbmsBase point;
	private readonly ToYaql         yaql;
	private readonly IDataSchema    schema;

	public DataEvaluator( ToYaql yaql, PointDbmsBase point, IDataSchema schema )
	{
		this.point  = point;
		this.yaql   = yaql;
		this.schema = schema;
	}

	/// <summary>
	/// Returns whether the SELECT inside an EXISTS yields any row, after table names are corrected
	/// to the schema's case.
	/// </summary>
	public bool evaluateExistsQuery( QuerySpecification qs )
	{
		// The third argument carries a target table only for UPDATE, INSERT and DELETE, so a plain
		// query passes null.
		var st        = new SourceTables( yaql, qs.FromClause?.TableReferences, null );
		// The condition is converted outside the try, so conversion errors are not wrapped in
		// CantExecuteScriptException.
		var condition = qs.WhereClause == null ? null : yaql.ToYaqlCondition( qs.WhereClause.SearchCondition );

		try
		{
			st.FixTableNamesIncorrectCase( schema );
			// A grouped query is checked as a derived table, so its HAVING filters the groups.
			if( qs.GroupByClause != null || qs.HavingClause != null )
				return point.tableHasAnyData( yaql.ToSubquery( qs, new Identifier { Value = "grouped" } ) );
			// The ungrouped path queries the first table with the WHERE condition and the joins.
			return point.tableHasAnyData( st.firstTable, condition, st.joins );
		}
		catch( DbException ex )
		{
			// Only DbException is converted; the new exception keeps the query fragment and the
			// database message.
			throw new CantExecuteScriptException( qs, ex.Message, "~ some exists query ~" );
		}
	}

	internal YaqlScalarQuery buildScalarQuery( QuerySpecification qs )
	{
		return yaql.ToYaqlScalarSubquery( qs );
	}

	public YaqlTableQuery buildTableQuery( QuerySpecification qs, SqlExecutor exec, List<string>? variablesToSelectInto = null, OrderByClause? orderByClause = null )
	{
		var st = new SourceTables( yaql, qs.FromClause?.TableReferences, null );

		var query = new YaqlTableQuery( st.firstTable, st.joins, null );
		query.Distinct = qs.UniqueRowFilter == UniqueRowFilter.Distinct;

		if( qs.TopRowFilter != null )
		{
			// Evaluate TOP N
			qs.TopRowFilter.Expression.Accept( exec );
			// The popped value may be any convertible type; TOP 10 sets LimitRows to 10.
			query.LimitRows = Convert.ToInt32( exec.VmState.DataStack.Pop() );
		}

		// Select Columns
		foreach( var element in qs.SelectElements )
		{
			if( element is SelectSetVariable setVar )
			{
				// @var = colname, @var.N = colname
				variablesToSelectInto!.Add( setVar.Variable.Name );
				// The alias is null because the value goes into a variable, not into a named
				// result column.
				query.Columns.Add( new YaqlScalarAlilased( yaql.ToYaqlScalar( setVar.Expression ), null ) );
			}
			else
			{
				// The null entry keeps each list index equal to its column index.
				variablesToSelectInto?.Add( null! ); // For ordinary select
				if( element is SelectScalarExpression scalarColumn )
				{
					var alias = scalarColumn.ColumnName?.Identifier?.Value;
					query.Columns.Add( new YaqlScalarAlilased( yaql.ToYaqlScalar( scalarColumn.Expression ), alias ) );
				}
				else
				{
					// Any other element kind, such as SELECT *, is rejected.
					throw new CantEvaluateNodeException( element, $"[Unsupported] Select element is a {element.GetType().Name}" );
				}
			}
		}

		// Where 
		if( qs.WhereClause != null )
		{
			query.Condition = yaql.ToYaqlCondition( qs.WhereClause.SearchCondition );
		}


		if( qs.GroupByClause != null )
		{
			foreach( var group in qs.GroupByClause.GroupingSpecifications )
			{
				// Only plain expressions are accepted; ROLLUP, CUBE or GROUPING SETS raise.
				if( group is not ExpressionGroupingSpecification groupBy )
					throw new CantEvaluateNodeException( group, $"GroupBy spec is not an expression, but a {group.GetType().Name}" );

				query.GroupBy.Add( yaql.ToYaqlScalar( groupBy.Expression ) );
			}
		}

		if( qs.HavingClause != null )
		{
			query.HavingRestriction = yaql.ToYaqlCondition( qs.HavingClause.SearchCondition );
		}

		// Ordering comes only from the parameter, and anything not Descending, including an
		// unspecified order, sorts ascending.
		if( orderByClause != null )
		{
			foreach( var item in orderByClause.OrderByElements )
			{
				query.OrderBy.Add( new YaqlOrderByScalar {  IsAsc = item.SortOrder != SortOrder.Descending, Scalar = yaql.ToYaqlScalar( item.Expression ) } );
			}
		}

		return query;
	}

	public CmdUpdate buildUpdateCommand( UpdateStatement up, SqlExecutor exec )
	{
		if( up.UpdateSpecification.Target is not NamedTableReference mainTable )
			throw new CantEvaluateNodeException( up.UpdateSpecification.Target, "Update target is not a schema object" );

		var st  = new SourceTables( yaql, up.UpdateSpecification.FromClause?.TableReferences, mainTable.SchemaObject );
		// The cast relies on firstTable being a schema table once a target is given. The target
		// alias found by SourceTables is copied so that joined updates can name it.
		var cmd = new CmdUpdate( (YaqlSchemaTable)st.firstTable, exec.CaseSensitiveDb, st.joins ) { TargetTableAlias = st.targetTableAlias };

		if( up.UpdateSpecification.TopRowFilter != null )
		{
			// Evaluate TOP N
			up.UpdateSpecification.TopRowFilter.Expression.Accept( exec );
			cmd.LimitRows = Convert.ToInt32( exec.VmState.DataStack.Pop() );
		}

		if( up.UpdateSpecification.WhereClause != null )
		{
			cmd.Condition = yaql.ToYaqlCondition( up.UpdateSpecification.WhereClause.SearchCondition );
		}

		// Update Values
		foreach( var setClause in up.UpdateSpecification.SetClauses )
		{
			// Each SET clause must be a plain column assignment; any other kind fails this cast.
			var update = (AssignmentSetClause)setClause;
			// Only the last name part is kept, so t.col and col both assign to col.
			cmd.AssignValues.Add( update.Column.MultiPartIdentifier.Identifiers.Last().Value, yaql.ToYaqlScalar( update.NewValue ) );
		}

		return cmd;
	}

	public CmdInsert buildInsertCommand( InsertStatement ins )
	{
		if( ins.InsertSpecification.Target is not NamedTableReference table )
			throw new CantEvaluateNodeException( ins.InsertSpecification.Target, "Insert target is not a schema object" );

		// INSERT has no FROM, so SourceTables gets only the target table.
		var st  = new SourceTables( yaql, null, table.SchemaObject );
		var cmd = new CmdInsert( (YaqlSchemaTable)st.firstTable );

		// Insert Column names
		foreach( var column in ins.InsertSpecification.Columns )
		{
			cmd.Columns.Add( column.MultiPartIdentifier.Identifiers.Last().Value );
		}

		// Insert N rows of data. N >= 1
		if( ins.InsertSpecification.InsertSource is ValuesInsertSource values )
		{
			// The column count comes from the first VALUES row, and later rows read exactly that
			// many values. For VALUES (1,2),(3,4), the first row fills FirstRow with 2 scalars and
			// sets totalCols to 2. The second row fills indices 0 and 1 of a new row.
			int totalCols = 0;

			foreach( var rowValue in values.RowValues )
			{
				if( totalCols == 0 )
				{
					// Not yet known how many columns are here
					foreach( var col in rowValue.ColumnValues )
					{
						totalCols++;
						cmd.FirstRow.Add( yaql.ToYaqlScalar( col ) );
					}
				}
				else
				{
					// Next inserts have the same amount of columns
					var otherRow = cmd.AddOtherRow();

					for( int i = 0; i < totalCols; i++ )
					{
						otherRow[i] = yaql.ToYaqlScalar( rowValue.ColumnValues[i] );
					}
				}
			}
		}

		// Insert from SELECT
		if( ins.InsertSpecification.InsertSource is SelectInsertSource selFrom )
		{
			// For INSERT ... SELECT, the select becomes an unaliased subquery.
			cmd.Source = yaql.ToSubquery( selFrom.Select, null );
		}

		return cmd;
	}

	public CmdDelete buildDeleteCommand( DeleteStatement del, SqlExecutor exec )
	{
		if( del.DeleteSpecification.Target is not NamedTableReference table )
			throw new CantEvaluateNodeException( del.DeleteSpecification.Target, "Delete target is not a schema object" );

		var st  = new SourceTables( yaql, del.DeleteSpecification.FromClause?.TableReferences, table.SchemaObject );
		var cmd = new CmdDelete( (YaqlSchemaTable)st.firstTable, st.joins );

		if( del.DeleteSpecification.TopRowFilter != null )
		{
			// Evaluate TOP N
			del.DeleteSpecification.TopRowFilter.Expression.Accept( exec );
			cmd.LimitRows = Convert.ToInt32( exec.VmState.DataStack.Pop() );
		}

		if( del.DeleteSpecification.WhereClause != null )
		{
			cmd.Condition = yaql.ToYaqlCondition( del.DeleteSpecification.WhereClause.SearchCondition );
		}

		// This only warns: the command still keeps both the joins and the limit.
		if( st.joins.Any() && del.DeleteSpecification.TopRowFilter != null )
		{
			yaql.Warning( del.DeleteSpecification.TopRowFilter, "MySQL cannot apply LIMIT when deleting from joined tables" );
		}

		return cmd;
	}

	public CmdTruncate buildTruncateCommand( TruncateTableStatement truncate )
	{
		if( truncate.TableName is not MultiPartIdentifier table )
			throw new CantEvaluateNodeException( truncate.TableName, "Truncate target is not a schema object" );

		// Only the last name part is passed, so dbo.T truncates T.
		return new CmdTruncate( table.Identifiers.Last().Value );
	}
}
