using System;
using JALMEFEN.DbServices.Commands;

namespace JALMEFEN.DbServices.Points
{
	/// <summary>
	/// Follows the execution of commands: progress, warnings, each query, and what to do on a problem.
	/// </summary>
	public interface IExecutionObserver
	{
		void Progress(string name, float progress);

		void PushProgressFrame(float minValue, float maxValue, string processName);

		void PopProgressFrame();

		void Warning(Exception ex);

		void BeforeSqlExecution(string query, CommandBase command);

		ActionOnException Problem(Exception ex);

		void AfterSqlExecution(CommandBase cmd, int iQuery, string queryText, int? valueReturnedByQuery, double millisecondsTaken);

		void AfterCommandExecution(CommandBase cmd);
	}
}
