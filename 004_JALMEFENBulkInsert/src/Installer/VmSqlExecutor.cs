/*
 * Runs SQL script batches one at a time. Each batch is either parsed with the T-SQL parser and run
 * on an in-process SqlExecutor visitor, or run as native SQL, or replaced by a C# method, or
 * skipped. When an UPScripts table exists, the hashes recorded there decide which batches count as
 * already applied, and every non-skipped batch gets a new row there if UpdateID is set. Per-batch
 * timeouts are scaled and restored in a finally block. Failures are wrapped with script position
 * information and passed to the context's observer, which chooses whether to rethrow, ignore or
 * retry the batch.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using JALMEFEN.DbServices.Commands;
using JALMEFEN.DbServices.Commands.Data;
using JALMEFEN.DbServices.Points;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.Points.MsSql;
using JALMEFEN.DbServices.QueryObjectModel;
using JALMEFEN.DbServices.Scripting;
using SqlExecutor = JALMEFEN.BulkInsert.ScriptExecutor.SqlExecutor;

namespace JALMEFEN.BulkInsert.Installer;

public class VmSqlExecutor
{
	public readonly PointDbmsBase point;

	/// <summary>
	/// When null, no UPScripts rows are written even if the table exists.
	/// </summary>
	public int? UpdateID;

	private static readonly YaqlSchemaTable upScriptsTable;

	private static readonly YaqlColumn colUpdateID;

	private static readonly YaqlColumn colScriptHash;

	private static readonly YaqlColumn colFileReference;

	private static readonly YaqlColumn colExecuteMethod;

	private static readonly YaqlColumn colSecondsSpent;

	public VmSqlExecutor(PointDbmsBase _point)
	{
		point = _point;
	}

	[DebuggerNonUserCode]
	public static TSqlBatch parseSqlInBatch(ScriptBatch batch, IList<ParseError> errorsCollector = null)
	{
		// Each call parses with the SQL Server 2008 grammar, with quoted identifiers turned on.
		// Only the first batch of the result is returned, and null comes back when parsing
		// produced no script or no batches.
		TSql100Parser tSql100Parser = new TSql100Parser(initialQuotedIdentifiers: true);
		using StringReader input = new StringReader(batch.SqlScript);
		TSqlScript script = tSql100Parser.Parse(input, out IList<ParseError> errors) as TSqlScript;
		if (errorsCollector != null)
		{
			foreach (ParseError item in errors)
			{
				errorsCollector.Add(item);
			}
		}
		return script?.Batches.FirstOrDefault();
	}

	public List<SqlExecutor.ExecutionEvent> execute(string fileName, ExecutionContext context, BatchExecutionPipeline defaultPipeline = BatchExecutionPipeline.Query)
	{
		string sql = File.ReadAllText(fileName);
		// The file name without extension is passed to the batch splitter as the script's name.
		List<ScriptBatch> batches = PointMsSqlServer.GenericScripter.ScriptIntoBatches(sql, Path.GetFileNameWithoutExtension(fileName));
		return execute(batches, context, defaultPipeline);
	}

	public List<SqlExecutor.ExecutionEvent> execute(List<ScriptBatch> batches, ExecutionContext context, BatchExecutionPipeline defaultPipeline = BatchExecutionPipeline.Query)
	{
		int iBatch = 0;
		List<SqlExecutor.ExecutionEvent> events = new List<SqlExecutor.ExecutionEvent>();
		// The callback closes over iBatch, so each event's line is shifted by the source line of
		// the batch currently running. A NotImplemented status is turned into an exception, which
		// that batch's catch block then handles.
		Action<SqlExecutor.ExecutionEvent> onevent = delegate(SqlExecutor.ExecutionEvent ev)
		{
			ev.Position.Line += batches[iBatch].Source.lineNumber;
			events.Add(ev);
			if (ev.Status == SqlExecutor.ExecutionStatus.NotImplemented)
			{
				throw new NotImplementedException();
			}
		};
		context.RequiredConditions = SessionState.Transaction;
		List<ParseError> errors = new List<ParseError>();
		// Hash comparison ignores case. The set stays empty when UPScripts does not exist, so no
		// batch is treated as already applied.
		HashSet<string> appliedHashes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		bool upscriptsExists = point.Schema.TableExists("UPScripts");
		if (upscriptsExists)
		{
			YaqlVectorQuery scriptHashQuery = new YaqlVectorQuery(Yaql.schemaTable("UPScripts"))
			{
				Column = Yaql.column("ScriptHash")
			};
			foreach (string hash in point.selectVector(scriptHashQuery, databaseInvariant: false))
			{
				appliedHashes.Add(hash);
			}
			DbmsMaintenance.MaintFromPoint(point).ReinitialiseSequences();
		}
		string currentNamespace = null;
		int count = batches.Count;
		Stopwatch sw = new Stopwatch();
		for (iBatch = 0; iBatch < count; iBatch++)
		{
			ScriptBatch scriptBatch = batches[iBatch];
			if (string.IsNullOrEmpty(scriptBatch.SqlScript))
			{
				continue;
			}
			string displayName = scriptBatch.DisplayName;
			// A batch without a DisplayName inherits the last name seen. For example, batches
			// named "A", unnamed, unnamed are shown as A, A, A; before any name appears, the label
			// is "batch #" plus the index.
			string batchName = displayName ?? currentNamespace ?? "batch #" + iBatch;
			if (displayName != null)
			{
				currentNamespace = displayName;
			}
			BatchExecutionMethod executionMethod = scriptBatch.findExecutionMethodFor(point);
			BatchExecutionPipeline pipeline = defaultPipeline;
			if (executionMethod != null)
			{
				pipeline = executionMethod.Pipeline;
			}
			// A batch is forced to Skip in three cases: its hash is already recorded, unless its
			// execution method sets IgnoreUpscripts; it does not apply to this point; or any of
			// its older hashes is recorded.
			if (appliedHashes.Contains(scriptBatch.Hash) && (executionMethod == null || !executionMethod.IgnoreUpscripts) || (pipeline != BatchExecutionPipeline.Skip && !scriptBatch.shouldExecuteOn(point)) || scriptBatch.OldHashes.Any(appliedHashes.Contains))
			{
				pipeline = BatchExecutionPipeline.Skip;
			}
			if (scriptBatch.shouldTerminateNow())
			{
				// This ends the whole process immediately with a fixed exit code, without running
				// the remaining batches.
				Environment.Exit(-1984);
			}
			if (scriptBatch.shouldFlushMetadata())
			{
				point.SchemaReader.ClearCache();
			}
			TSqlBatch tSqlBatch = null;
			Func<ScriptBatch, TSqlBatch> preprocessor = (ScriptBatch b) => parseSqlInBatch(b, errors);
			SqlExecutor sqlExecutor = new SqlExecutor(point, context, onevent, preprocessor);
			sw.Restart();
			// The multipliers combine. For example, context 2 times batch 3 gives 6, and a
			// 30-second default then becomes 180. Both values are restored in finally, including
			// on exceptions and on the early Abort return.
			int timeoutMultiplier = context.TimeoutMultiplier;
			int defaultCommandTimeout = point.DefaultCommandTimeout;
			context.TimeoutMultiplier *= scriptBatch.getTimeoutMultiplier();
			point.DefaultCommandTimeout *= context.TimeoutMultiplier;
			try
			{
				switch (pipeline)
				{
				case BatchExecutionPipeline.QuerySmart:
				case BatchExecutionPipeline.Query:
					context.EventsObserver.Progress($"(parsing) {batchName} ({scriptBatch.Source})", (float)iBatch / count);
					// errors is shared with the preprocessor lambda and is cleared before each
					// parse, so only this batch's parse errors are reported below.
					errors.Clear();
					tSqlBatch = parseSqlInBatch(scriptBatch, errors);
					if (tSqlBatch != null)
					{
						context.EventsObserver.Progress($"Vm: {batchName} ({scriptBatch.Source})", (float)iBatch / count);
						events.AddRange(executeBatchOnVm(tSqlBatch, sqlExecutor, pipeline == BatchExecutionPipeline.QuerySmart));
					}
					// Each parse error goes to the observer. Any answer other than Ignore or
					// IgnoreAll throws, and that throw passes through the catch below.
					foreach (ParseError parseError in errors)
					{
						InvalidOperationException ex = new InvalidOperationException($"({parseError.Line},{parseError.Column}): Could not parse - {parseError.Message}");
						ActionOnException actionOnException = context.EventsObserver.Problem(ex);
						if (actionOnException != ActionOnException.Ignore && actionOnException != ActionOnException.IgnoreAll)
						{
							throw ex;
						}
					}
					break;
				case BatchExecutionPipeline.Code:
				{
					MethodInfo method = executionMethod.Method;
					string stateMessage = $"call {method.ReflectedType.Name}.{method.Name} (instead of {scriptBatch.Source})";
					context.EventsObserver.Progress(stateMessage, (float)iBatch / count);
					// Methods that return no command sequence are called with four arguments:
					// point, context, batch index and batch count. Command-producing methods take
					// either (point, context) or just (point), depending on their parameter count.
					if (!typeof(IEnumerable<CommandBase>).IsAssignableFrom(method.ReturnType))
					{
						method.Invoke(null, new object[4] { point, context, iBatch, count });
					}
					else
					{
						context.SourceFile = scriptBatch.Source;
						object[] parameters = ((method.GetParameters().Length == 2) ? new object[2] { point, context } : new object[1] { point });
						IEnumerable<CommandBase> commands = method.Invoke(null, parameters) as IEnumerable<CommandBase>;
						// The commands get the progress slice of this batch. For example, iBatch 2
						// of 10 gives 0.2 to 0.299.
						context.EventsObserver.PushProgressFrame((float)iBatch / count, (iBatch + 0.99f) / count, "C# implementation for batch #" + iBatch);
						point.executeCommands(commands, context, withoutUsingDb: false);
						context.EventsObserver.PopProgressFrame();
					}
					break;
				}
				case BatchExecutionPipeline.Skip:
					context.EventsObserver.Progress($"skip: {batchName} ({scriptBatch.Source})", (float)iBatch / count);
					break;
				case BatchExecutionPipeline.Native:
					context.EventsObserver.Progress($"{batchName} ({scriptBatch.Source})", (float)iBatch / count);
					point.executeNativeSql(scriptBatch, iBatch, count, context);
					break;
				case BatchExecutionPipeline.Abort:
					context.EventsObserver.Progress($"Aborted on {batchName} ({scriptBatch.Source})", (float)iBatch / count);
					// Abort returns the events so far, without FinalDrop, without an UPScripts
					// row, and without looking at any later batch.
					return events;
				}
				if (BatchExecutionPipeline.Skip != pipeline)
				{
					// Any FinalDrop runs, and the batch is recorded in UPScripts, only after the
					// pipeline has finished without throwing.
					scriptBatch.FinalDrop?.executeOn(point);
					if (upscriptsExists && UpdateID.HasValue)
					{
						CmdInsert cmdInsert = new CmdInsert(upScriptsTable);
						cmdInsert.AddColumnWithValue(colUpdateID, Yaql.constant(UpdateID.Value));
						cmdInsert.AddColumnWithValue(colScriptHash, Yaql.constant(scriptBatch.Hash));
						cmdInsert.AddColumnWithValue(colFileReference, Yaql.constant(scriptBatch.Source.ToString()));
						cmdInsert.AddColumnWithValue(colExecuteMethod, Yaql.constant(pipeline.ToString()));
						// Elapsed ticks divided by the stopwatch frequency give the batch's run
						// time in seconds.
						cmdInsert.AddColumnWithValue(colSecondsSpent, Yaql.constant((double)sw.ElapsedTicks / Stopwatch.Frequency));
						point.executeSingleCommand(cmdInsert, context, forceDbInvariant: false);
					}
				}
			}
			catch (Exception ex)
			{
				ScriptExecutionException exception = ex as ScriptExecutionException;
				if (exception == null)
				{
					// If parsing has not produced a batch, the whole batch is attached to the
					// exception. Otherwise only the parsed fragment's text is attached, with the
					// position moved by the fragment's start line.
					if (tSqlBatch == null)
					{
						exception = new ScriptExecutionException(ex, scriptBatch);
					}
					else
					{
						exception = new ScriptExecutionException(ex, scriptBatch.SqlScript.Substring(tSqlBatch.StartOffset, tSqlBatch.FragmentLength));
						exception.ScriptAt = scriptBatch.Source.AddLines(tSqlBatch.StartLine);
					}
				}
				switch (context.EventsObserver.Problem(exception))
				{
				case ActionOnException.Throw:
				case ActionOnException.ThrowAll:
					// The bare throw rethrows the original exception, not the
					// ScriptExecutionException that was shown to the observer.
					throw;
				case ActionOnException.Ignore:
				case ActionOnException.IgnoreAll:
					break;
				default:
					// Any other decision steps the index back, so the loop increment runs the same
					// batch again.
					iBatch--;
					break;
				}
			}
			finally
			{
				context.TimeoutMultiplier = timeoutMultiplier;
				point.DefaultCommandTimeout = defaultCommandTimeout;
			}
		}
		return events;
	}

	private IEnumerable<SqlExecutor.ExecutionEvent> executeBatchOnVm(TSqlBatch body, SqlExecutor sqlExecutor, bool isSmartExecute = false)
	{
		sqlExecutor.SmartExecuteSqlMode = isSmartExecute;
		body.Accept(sqlExecutor);
		// Each value left on the VM data stack becomes one event, formatted as "(TypeName) value"
		// or "(null)".
		return sqlExecutor.VmState.DataStack.Select((object x) => new SqlExecutor.ExecutionEvent(body, SqlExecutor.ExecutionStatus.InStack, (x == null) ? "(null)" : $"({x.GetType().Name}) {x}"));
	}

	static VmSqlExecutor()
	{
		// The table and column objects are built once and shared by every instance's UPScripts
		// inserts.
		upScriptsTable = Yaql.schemaTable("UPScripts");
		colUpdateID = Yaql.column("UpdateID");
		colScriptHash = Yaql.column("ScriptHash");
		colFileReference = Yaql.column("FileReference");
		colExecuteMethod = Yaql.column("ExecuteMethod");
		colSecondsSpent = Yaql.column("SecondsSpent");
	}
}
