/*
 * Reads a FinallyDrop batch attribute that names a table, a table.column or a table.index, and can
 * write those settings back as key/value pairs. Against a point it drops only whole tables: it
 * gathers the table's foreign keys that have a backing trigger, drops them, and then drops the
 * table, all in one command batch. Column and index targets are stored but never acted on.
 */
using JALMEFEN.DbServices.Commands.Ddl;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Points;
using JALMEFEN.DbServices.Points.DbmsBase;
using System;
using System.Collections.Generic;
using System.Linq;

namespace JALMEFEN.DbServices.Scripting.Attributes
{
	/// <summary>
	/// Drops a table together with its trigger-backed foreign keys.
	/// A column or index target can be read and written back, but only a whole table is dropped.
	/// </summary>
	public class FinallyDrop : BatchAttributeBase
	{
		private static readonly string[] aliases = new string[] { "FinallyDrop" };
		public override string[] Aliases { get { return aliases; } }

		public string Table;
		public string Column;
		public string Index;

		public override void ReadParameters(List<KeyValuePair<string, string>> parameters)
		{
			foreach (var parameter in parameters)
			{
				if ("Table".Equals(parameter.Key, StringComparison.OrdinalIgnoreCase))
				{
					Table = parameter.Value.Trim('\"');
				}
				else if ("Column".Equals(parameter.Key, StringComparison.OrdinalIgnoreCase))
				{
					// parseTableAndColumn splits the dotted name and a missing second part is
					// rejected. The table part replaces any Table read before.
					var names = parseTableAndColumn(parameter.Value.Trim('\"'));
					if (names.Item2 == null)
					{
						throw new ArgumentException("Did not recognize column in exression: " + parameter.Value);
					}
					Table = names.Item1;
					Column = names.Item2;
				}
				else if ("Index".Equals(parameter.Key, StringComparison.OrdinalIgnoreCase))
				{
					var names = parseTableAndColumn(parameter.Value.Trim('\"'));
					if (names.Item2 == null)
					{
						throw new ArgumentException("Did not recognize index in exression: " + parameter.Value);
					}
					Table = names.Item1;
					Index = names.Item2;
				}
				else
				{
					throw new ArgumentException("Unknown attribute key: '" + parameter.Key + "'");
				}
			}// end check keys every parameter
		}// end method

		public void executeOn(PointDbmsBase point)
		{
			// only a request for the entire table is executed
			if (Table != null && Column == null && Index == null)
			{
				// Only trigger-backed foreign keys get explicit drop commands, and they are queued
				// before the table drop, so the table is removed last.
				var removeForeignKeys = point.Schema.GetTable(Table).ForeignKeys.Where(fk => fk.backingTriggerName != null).ToList();
				var commands = removeForeignKeys.Select(fk => (Commands.CommandBase)new CmdForeignKeyDrop(fk)).ToList();
				commands.Add(new CmdTableDrop(Table));

				point.executeCommands(commands, new ExecutionContext(), false);
			}
		}

		protected override IEnumerable<KeyValuePair<string, object>> CollectKvPairs()
		{
			// Only one pair is written, with Column taking precedence over Index and Index over
			// Table, so each target kind round-trips through ReadParameters.
			if (Column != null)
				yield return new KeyValuePair<string, object>("Column", Table + "." + Column);
			else if (Index != null)
				yield return new KeyValuePair<string, object>("Index", Table + "." + Index);
			else
				yield return new KeyValuePair<string, object>("Table", Table);
		}
	}// end class

} // end namespace
