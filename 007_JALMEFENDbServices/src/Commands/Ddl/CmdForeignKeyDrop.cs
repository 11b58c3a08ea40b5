/*
 * Describes dropping one foreign key from a table, optionally along with a related trigger. SQL
 * generation is passed to the supplied CommandScripter, and the three readonly fields drive
 * equality, hashing, the text description and the affected table.
 */
using System;
using System.Collections.Generic;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Points.DbmsBase;

namespace JALMEFEN.DbServices.Commands.Ddl
{
	public class CmdForeignKeyDrop : CommandBase
	{
		public readonly string KeyName;
		public readonly string ParentTable;
		/// <summary>
		/// Null when no trigger is tied to the key, which makes ToString use its shorter format.
		/// </summary>
		public readonly string RelatedTrigger;
		

		protected bool Equals(CmdForeignKeyDrop other)
		{
			return string.Equals(KeyName, other.KeyName) && string.Equals(ParentTable, other.ParentTable) && string.Equals(RelatedTrigger, other.RelatedTrigger);
		}

		public override int GetHashCode()
		{
			unchecked
			{
				int hashCode = (KeyName != null ? KeyName.GetHashCode() : 0);
				// Null fields count as 0, and unchecked makes the multiply-by-397 overflow wrap
				// instead of throwing.
				hashCode = (hashCode * 397) ^ (ParentTable != null ? ParentTable.GetHashCode() : 0);
				hashCode = (hashCode * 397) ^ (RelatedTrigger != null ? RelatedTrigger.GetHashCode() : 0);
				return hashCode;
			}
		}

		public CmdForeignKeyDrop(string keyName, string parentTable, string relatedTrigger = null)
		{
			KeyName = keyName;
			ParentTable = parentTable;
			RelatedTrigger = relatedTrigger;
		}

		public CmdForeignKeyDrop(TableForeignKey fk) : this(fk.Name, fk.ParentTable, fk.backingTriggerName)
		{

		}
	
		public override IEnumerable<string> getSQL(CommandScripter adapter, SqlGenerationOptions options = null)
		{
			// The adapter receives this command and produces the statements, so the options
			// argument is not used here.
			return adapter.Script(this);
		}
		public override CommandType CommandType { get { return CommandType.Delete | CommandType.ForeignKey; } }

		public override bool Equals(object obj)
		{
			if (obj == null)
			{
				return false;
			}

			if (ReferenceEquals(this, obj))
			{
				return true;
			}

			// Requiring exact type equality means a subclass instance never equals a base
			// instance.
			return obj.GetType() == GetType() && Equals((CmdForeignKeyDrop)obj);
		}

		public override string ToString()
		{
			return string.Format(RelatedTrigger == null? "DROP FK `{0}` on table `{1}`" :"DROP FK `{0}` on table `{1}` - that is trrigger `{2}`", KeyName,ParentTable, RelatedTrigger);
		}
		
		public override string AffectedTable
		{
			get { return ParentTable; }
		}
	}
}
