/*
 * Runs a list of database script requests against one point. It turns the execution callbacks into
 * weighted progress, log output and error rows. Execute gives each request a slice of the overall
 * progress range in proportion to its Weight, and runs the requests in order. Each one runs
 * between StartRequest and FinishRequest, which push and pop a progress frame. Problem and Warning
 * log each exception and, when UpdateID is positive, store it in UPErrors. Problem then passes the
 * decision to SqlEventHandler if there is one, and writes the chosen skip flag back to the stored
 * row.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using JALMEFEN.DbServices.Commands;
using JALMEFEN.DbServices.Commands.Data;
using JALMEFEN.DbServices.Points;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.QueryObjectModel;
using JALMEFEN.DbServices.Scripting;
using Serilog;

namespace JALMEFEN.BulkInsert.Installer;

public class ScriptExecutor : SimpleExecutionObserver
{
	private readonly Regex _linePattern = new Regex(":\\d+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

	private readonly PointDbmsBase point;

	private int iReq;

	private int iStep;

	private float scale;

	private float previousRequestsWeight;

	/// <summary>
	/// A separate context with a plain observer, so the commands that write error rows report to it
	/// and not back into this executor.
	/// </summary>
	private readonly ExecutionContext writeToUpHistoryCtx = new ExecutionContext(new SimpleExecutionObserver());

	private DatabaseScriptRequest currentRequest;

	protected readonly Action<float?, string> UpdateProgress;

	public bool HasIgnored { get; private set; }

	public bool ConvertWikiToHtml { get; set; }

	public IExecutionObserver SqlEventHandler;

	public int UpdateID;

	public bool PromtAboutExceptions = true;

	public ScriptExecutor(PointDbmsBase point, Action<float?, string> updateProgress = null)
	{
		this.point = point;
		UpdateProgress = updateProgress;
	}

	public void Execute(List<DatabaseScriptRequest> requests)
	{
		// The scale turns weights into fractions of the whole. For example, weights 1 and 3 give
		// scale 0.25, so the frames are 0–0.25 and 0.25–1.0. An empty list gives a zero sum and an
		// infinite scale, but then the loop body never runs.
		scale = 1f / requests.Sum((DatabaseScriptRequest x) => x.Weight);
		previousRequestsWeight = 0f;
		ExecutionContext context = new ExecutionContext(this);
		context.UpdateId = UpdateID;
		context.ConvertWikiToHtml = ConvertWikiToHtml;
		foreach (DatabaseScriptRequest request in requests)
		{
			StartRequest(request);
			point.ExecuteSingleRequest(request, context);
			FinishRequest();
		}
		// The schema cache is cleared once, after all requests, because the scripts may have
		// changed the schema.
		point.SchemaReader.ClearCache();
	}

	public override ActionOnException Problem(Exception ex)
	{
		if (ex is ScriptExecutionException scriptException)
		{
			Log.Error(scriptException.ExtendedMessage, "ScriptExecutor error");
			if (!string.IsNullOrEmpty(scriptException.StackTrace))
			{
				Log.Error(scriptException.StackTrace);
			}
			else if (!string.IsNullOrEmpty(scriptException?.InnerException?.StackTrace))
			{
				Log.Error(scriptException.InnerException.StackTrace);
			}
		}
		else
		{
			Log.Error(ex, "ScriptExecutor error");
		}
		// The row is written before the decision is known. Its ErrorID is needed below to record
		// whether the error was skipped.
		int errorID = WriteExceptionToDb(ex, isWarning: false);
		// Without a SqlEventHandler the base observer's decision is used.
		ActionOnException actionOnException = SqlEventHandler?.Problem(ex) ?? base.Problem(ex);
		bool skip = false;
		if (actionOnException == ActionOnException.Ignore || actionOnException == ActionOnException.IgnoreAll)
		{
			HasIgnored = true;
			skip = true;
		}
		// errorID is 0 when nothing was written and -1 when the new id could not be parsed, so
		// only a real row id gets its Skip flag updated.
		if (errorID > 0 && UpdateID > 0)
		{
			CmdUpdate cmdUpdate = new CmdUpdate("UPErrors")
			{
				Condition = Yaql.and(Yaql.eq(Yaql.column("UpdateID"), UpdateID), Yaql.eq(Yaql.column("ErrorID"), errorID))
			};
			cmdUpdate.set("Skip", skip ? Yaql.@true : Yaql.@false);
			point.executeSingleCommand(cmdUpdate, writeToUpHistoryCtx, forceDbInvariant: false);
		}
		return actionOnException;
	}

	public override void Warning(Exception ex)
	{
		Log.Error(ex, "ScriptExecutor warning");
		WriteExceptionToDb(ex, isWarning: true);
	}

	public override void AfterSqlExecution(CommandBase cmd, int iQuery, string queryText, int? returnedRows, double millisecondsTaken)
	{
		Log.Debug("*** Request {0}, Step {1} Part {2}, query took {3} seconds:\r\n{4}\r\n", 1 + iReq, 1 + iStep, iQuery, millisecondsTaken, queryText);
		SqlEventHandler?.AfterSqlExecution(cmd, iQuery, queryText, returnedRows, millisecondsTaken);
	}

	/// <summary>
	/// The text shown is the request description by default. A name containing ":" followed by
	/// digits is appended as details, so description "Upgrade" and name "a.sql:42" give
	/// "Upgrade\nDetails --&gt; a.sql:42". A name without that pattern is used only when the
	/// description is empty.
	/// </summary>
	protected override void ProgressNormalized(string name, float state)
	{
		string text = currentRequest.Description;
		if (!string.IsNullOrEmpty(name))
		{
			if (!string.IsNullOrEmpty(text) && _linePattern.IsMatch(name))
			{
				text = text + "\nDetails --> " + name;
			}
			else if (string.IsNullOrEmpty(text))
			{
				text = name;
			}
		}
		// The step counter is reset by StartRequest and is read only by the debug log in
		// AfterSqlExecution.
		iStep++;
		UpdateProgress?.Invoke(state, text);
		Log.Debug(text);
	}

	internal void StartRequest(DatabaseScriptRequest request)
	{
		currentRequest = request;
		// The frame runs from the weight already used up to that plus this request's scaled
		// weight. The label uses iReq before it is incremented, so the first request is labelled
		// #0.
		PushProgressFrame(previousRequestsWeight, previousRequestsWeight + request.Weight * scale, "Request #" + iReq + " - " + request.Description);
		iStep = 1;
		iReq++;
	}

	internal void FinishRequest()
	{
		// The running total has to grow before the frame is popped, so the next StartRequest
		// begins where this request ended.
		previousRequestsWeight += currentRequest.Weight * scale;
		PopProgressFrame();
	}

	private int WriteExceptionToDb(Exception ex, bool isWarning)
	{
		int errorID = 0;
		// Nothing is recorded without a positive UpdateID, and the result stays 0.
		if (UpdateID > 0 && ex != null)
		{
			try
			{
				CmdInsert cmdInsert = new CmdInsert(Yaql.schemaTable("UPErrors"));
				cmdInsert.AddColumnWithValue(new YaqlColumn("UpdateID"), Yaql.constant(UpdateID));
				cmdInsert.AddColumnWithValue(new YaqlColumn("Message"), Yaql.constant(ex.Message));
				if (isWarning)
				{
					cmdInsert.AddColumnWithValue(new YaqlColumn("Skip"), Yaql.@true);
				}
				// Script exceptions store the failing query text and the script position. Other
				// exceptions store their stack trace, or the inner exception's stack trace when
				// their own is null.
				if (ex is ScriptExecutionException scriptException)
				{
					cmdInsert.AddColumnWithValue(new YaqlColumn("Script"), Yaql.constant(scriptException.RelatedQuery));
					cmdInsert.AddColumnWithValue(new YaqlColumn("Stack"), Yaql.constant(scriptException.ScriptAt.ToString()));
				}
				else
				{
					cmdInsert.AddColumnWithValue(new YaqlColumn("Stack"), Yaql.constant(ex.StackTrace ?? ((ex.InnerException == null) ? null : ex.InnerException.StackTrace)));
				}
				// The insert runs in its own session, and the new id is read back through that
				// same session.
				using (DbmsSession dbmsSession = point.createSession())
				{
					dbmsSession.Point.executeSingleCommand(cmdInsert, writeToUpHistoryCtx, forceDbInvariant: false);
					// An exception raised while building or running the insert is caught and
					// dropped, so error logging cannot stop the script run.
					if (!int.TryParse(dbmsSession.Point.getLastInsertId("UPErrors"), out errorID))
					{
						errorID = -1;
					}
				}
			}
			catch (Exception)
			{
			}
		}
		return errorID;
	}
}
