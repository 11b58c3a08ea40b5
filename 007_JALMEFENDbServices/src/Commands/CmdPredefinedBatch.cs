/*
 * Wraps a ready-made script batch as a command whose SQL is the batch's script text, yielded as
 * one statement without using the scripter.
 */
using System.Collections.Generic;
using JALMEFEN.DbServices.Model;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.Scripting;

namespace JALMEFEN.DbServices.Commands
{
	internal class CmdPredefinedBatch: CommandBase
	{
		public readonly ScriptBatch Batch;
		public string Description;
		public override CommandType CommandType => CommandType.Special;

		public CmdPredefinedBatch(ScriptBatch batch, string defaultDescription = null)
		{
			Batch = batch;
			// Prefers the batch's display name, then the caller's default, then a fixed label.
			Description = batch.DisplayName ?? defaultDescription ?? "Predefined batch";
		}

		public override IEnumerable<string> getSQL(CommandScripter adapter, SqlGenerationOptions options = null)
		{
			yield return Batch.SqlScript;
		}
		public override string ToString() => Description;
	}
}
