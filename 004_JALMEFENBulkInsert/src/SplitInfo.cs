/*
 * Holds a table name with its split option, and records in Changed whether the option was ever
 * reassigned to a different value.
 */
using JALMEFEN.DbServices.Commands;

namespace JALMEFEN.BulkInsert
{
	public class SplitInfo
	{
		private SplitOptions _option;

		public string Table { get; private set; }
		public bool Changed { get; private set; }

		public SplitOptions Option
		{
			get { return _option; }

			set
			{
				// Assigning the current value leaves Changed false; the constructor writes the
				// field directly, so the initial option never counts as a change.
				if (value == _option) return;
				_option = value;
				Changed = true;
			}
		}

		public SplitInfo(string table, SplitOptions option= SplitOptions.Separate)
		{
			Table = table;
			_option = option;
		}

		public override bool Equals(object obj)
		{
			// Equality uses only the table name (case-sensitive) and the exact runtime type,
			// matching GetHashCode.
			return obj.GetType() == GetType() && Table == ((SplitInfo) obj).Table;
		}

		public override int GetHashCode()
		{
			return Table.GetHashCode();
		}
	}
}
