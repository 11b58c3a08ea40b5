/*
 * Builds one "exec" statement that calls a stored procedure. Name is appended as given, without
 * quoting. The arguments follow, joined by commas. A null argument becomes NULL. A Tuple or
 * ValueTuple becomes a named parameter. Any other value is rendered as a Yaql constant with the
 * current scripter. ToString uses a simpler form: every argument goes straight through
 * Yaql.constant with the generic scripter, there is no null or tuple case, and a space always
 * follows the name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using JALMEFEN.DbServices.Model.Native;

using JALMEFEN.DbServices.Commands;
using JALMEFEN.DbServices.QueryObjectModel;
using JALMEFEN.Common;
using CommandType = JALMEFEN.DbServices.Commands.CommandType;

namespace JALMEFEN.DbServices.Points.MsSql.Commands
{
	public class CmdExecuteStoredProc : CommandDbSpecific<MsSqlScripter>
	{
		public readonly string Name;
		public readonly List<object> Arguments;

		public CmdExecuteStoredProc(string name, params object[] parameters)
		{
			this.Name = name;
			this.Arguments = parameters.ToList();
		}

		protected override IEnumerable<string> getSpecificSql(MsSqlScripter sql)
		{
			var b = new StringBuilder();

			b.Append("exec ");
			b.Append(Name);
			if (Arguments.Any())
			{
				b.Append(" ");
			}
			b.AppendJoinedByComma(Arguments, a =>
			{
				if (a == null)
				{
					return "NULL";
				}

				// A Tuple or ValueTuple is treated as a name/value pair read from Item1 and Item2,
				// giving "@name = value".
				Type type = a.GetType();
				// The match is on the generic type name, so tuples with more than two items also
				// pass, and only Item1 and Item2 are read.
				if (!(type.IsGenericType && (type.Name.StartsWith("Tuple") || type.Name.StartsWith("ValueTuple"))))
				{
					return Yaql.constant(a).ToSql(sql, null);
				}
				else
				{
					// Tuple exposes Item1 and Item2 as properties, while ValueTuple exposes them
					// as fields, hence the field fallback.
					var item1Property = type.GetProperty("Item1");
					var item2Property = type.GetProperty("Item2");
					// If Item1 is not a string, the as-cast gives null and the name prints empty,
					// as "@ = value".
					var name = (item1Property != null ? item1Property.GetValue(a, null) : type.GetField("Item1").GetValue(a)) as string;
					var value = item2Property != null ? item2Property.GetValue(a, null) : type.GetField("Item2").GetValue(a);
					return string.Format("@{0} = {1}", name, Yaql.constant(value).ToSql(sql, null));
				}
			});

			yield return b.ToString();
		}

		public override CommandType CommandType { get { return CommandType.Procedures; } }
		public override SqlDialect dialect { get { return SqlDialect.MicrosoftSqlServer; } }

		public override string ToString()
		{
			var sql = PointMsSqlServer.GenericScripter;
			var b = new StringBuilder("EXEC ");

			b.Append(Name).Append(' ');
			b.AppendJoinedByComma(Arguments, a =>
			{
				return Yaql.constant(a).ToSql(sql, null);
			});

			return b.ToString();
		}

	}
}
