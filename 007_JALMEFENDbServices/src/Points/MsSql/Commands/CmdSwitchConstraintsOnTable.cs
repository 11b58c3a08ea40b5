/*
 * Disables or re-enables, for one table, three groups: its unique non-primary indexes, the
 * triggers tied to it, and all its other constraints. The static factories choose the direction
 * and which groups are affected. createForTable collects the index and trigger names from a
 * TableHeader. getSpecificSql emits statements in a fixed order: first indexes, then triggers,
 * then a single CHECK or NOCHECK CONSTRAINT ALL. The Affect flags default to true, so a command
 * built with an initializer switches all three groups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JALMEFEN.DbServices.Model.Native;

using JALMEFEN.DbServices.Commands;
using JALMEFEN.DbServices.Model.Entities;

namespace JALMEFEN.DbServices.Points.MsSql.Commands
{
	public class CmdSwitchConstraintsOnTable : CommandDbSpecific<MsSqlScripter>
	{
		public string TableName;
		public bool Enable;

		public readonly List<string> UniqIndices = new List<string>();
		/// <summary>
		/// Item1 is the trigger name and Item2 is the table the trigger lives on. For foreign-key
		/// backing triggers that table is the referenced table, not TableName.
		/// </summary>
		public readonly List<Tuple<string,string>> TriggerNames = new List<Tuple<string, string>>();

		public bool AffectIndices = true;
		public bool AffectTriggers = true;
		public bool AffectOtherConstraints = true;

		public override string AffectedTable { get { return TableName; } }

		public override CommandType CommandType { get { return CommandType.Table | CommandType.ServerVariables | CommandType.Special | CommandType.Constraints; } }

		protected override IEnumerable<string> getSpecificSql(MsSqlScripter sql)
		{
			// Index statements are always emitted when disabling. When enabling, they are emitted
			// only if the scripter's RebuildIndexes flag is set. With bool operands, | behaves
			// like ||.
			if (sql.RebuildIndexes | !Enable)
			{
				if (AffectIndices)
				{
					foreach (var indexName in UniqIndices)
					{
						yield return string.Format("ALTER INDEX {0} ON {1} {2}", sql.quoteColumn(indexName), sql.quoteTable(TableName),
							Enable ? "REBUILD" : "DISABLE");
					}
				}
			}
			if (AffectTriggers)
			{
				foreach(var trig in TriggerNames)
				{
					yield return string.Format("{2} TRIGGER {0} ON {1}", sql.quoteColumn(trig.Item1), sql.quoteTable(trig.Item2), Enable ? "ENABLE" : "DISABLE");
				}
			}
			if (AffectOtherConstraints)
			{
				yield return string.Format("ALTER TABLE {0} {1} CONSTRAINT ALL", sql.quoteTable(TableName), Enable ? "CHECK" : "NOCHECK");
			}
			yield break;
		}

		public override string ToString()
		{
			return string.Format("Switch {0} constraints on table `{1}`", Enable ? "ON" : "OFF", TableName);
		}

		public override SqlDialect dialect { get { return SqlDialect.MicrosoftSqlServer; } }

		/// <summary>
		/// On and Off affect all three groups. The _Indices variants touch only indexes, and the
		/// _BesidesIndices variants touch only triggers and other constraints.
		/// </summary>
		public static CmdSwitchConstraintsOnTable On(TableHeader toBe)
		{
			var ans = createForTable(toBe);
			ans.Enable = true;
			return ans;
		}
		public static CmdSwitchConstraintsOnTable On_Indices(TableHeader toBe)
		{
			var ans = createForTable(toBe);
			ans.Enable = true;
			ans.AffectTriggers = false;
			ans.AffectOtherConstraints = false;
			return ans;
		}
		public static CmdSwitchConstraintsOnTable On_BesidesIndices(TableHeader toBe)
		{
			var ans = createForTable(toBe);
			ans.Enable = true;
			ans.AffectIndices = false;
			return ans;
		}

		public static CmdSwitchConstraintsOnTable Off(TableHeader toBe)
		{
			var ans = createForTable(toBe);
			ans.Enable = false;
			return ans;
		}
		public static CmdSwitchConstraintsOnTable Off_Indices(TableHeader toBe)
		{
			var ans = createForTable(toBe);
			ans.Enable = false;
			ans.AffectTriggers = false;
			ans.AffectOtherConstraints = false;
			return ans;
		}
		public static CmdSwitchConstraintsOnTable Off_BesidesIndices(TableHeader toBe)
		{
			var ans = createForTable(toBe);
			ans.Enable = false;
			ans.AffectIndices = false;
			return ans;
		}

		/// <summary>
		/// Keeps only unique indexes that are neither the primary key nor full-text. It also drops
		/// the index named by the first full-text index's mssqlRelatedIndexName. Example: PK
		/// (primary, unique), UX_Code (unique) and UX_FtKey (unique, related to the full-text
		/// index) give UniqIndices = [UX_Code].
		/// </summary>
		private static CmdSwitchConstraintsOnTable createForTable(TableHeader th)
		{
			var ans = new CmdSwitchConstraintsOnTable { TableName = th.Name };
			var fullTextIndex = th.Indices.FirstOrDefault(x => x.IsFullText);
			string auxIndexName = fullTextIndex==null ? null : fullTextIndex.mssqlRelatedIndexName;
			ans.UniqIndices.AddRange(th.Indices.Where(ix => !ix.IsPrimaryKey && ix.IsUnique && !ix.IsFullText && auxIndexName != ix.Name).Select(ix => ix.Name));
			// Native and referenced-FK triggers are paired with this table. FK backing triggers
			// are paired with their referenced table, and foreign keys without a trigger name are
			// skipped.
			ans.TriggerNames.AddRange(th.NativeTriggers.Select(t=>Tuple.Create(t.Name,th.Name)));
			ans.TriggerNames.AddRange(th.ReferencedFkTriggers.Select(t=>Tuple.Create(t.Name,th.Name)));
			ans.TriggerNames.AddRange(th.ForeignKeys.Where(fk=>!string.IsNullOrEmpty(fk.backingTriggerName)).Select(t=>Tuple.Create(t.backingTriggerName, t.ReferencedTable)));
			return ans;
		}
	}
}
