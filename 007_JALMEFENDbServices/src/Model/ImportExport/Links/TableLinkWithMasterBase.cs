/*
 * Shared base for links to master data: it keeps an updateable flag that is read from and written
 * to custom properties, it forbids nesting in either direction, and it rewrites per-row actions
 * when a counterpart row exists.
 */
using System;
using System.Collections.Generic;
using JALMEFEN.DbServices.Model.DataSet;

namespace JALMEFEN.DbServices.Model.ImportExport.Links
{
	public abstract class TableLinkWithMasterBase : TableLinkBase
	{
		protected TableLinkWithMasterBase(string sourceTable, string targetTable, IEnumerable<Tuple<string, string>> columns = null)
			: base(sourceTable, targetTable) {
			if (columns != null)
				Columns.AddRange(columns);
		}

		private const string UpdateableFieldPropertyName = "updateable";


		public override void InitializeCustomProperties(IDictionary<string, string> properties) {
			base.InitializeCustomProperties(properties);
			string value;
			// A missing key leaves the flag false, and text that Convert.ToBoolean cannot parse
			// throws FormatException.
			if (properties.TryGetValue(UpdateableFieldPropertyName, out value))
				_updateable = Convert.ToBoolean(value);
		}

		public override IDictionary<string, string> GetCustomProperties() {
			IDictionary<string, string> result = base.GetCustomProperties();
			// Stored as "True" or "False", which InitializeCustomProperties reads back.
			result[UpdateableFieldPropertyName] = _updateable.ToString();
			return result;
		}

		private bool _updateable = false;

		public override bool CanBeNested(LinkDirection direction) {
			return false;
		}

		public override bool ReplaceAction(ref PerRowAction action, bool isRowFromDatabase, bool existsCounterpartRow) {
			if (action == PerRowAction.Drop && existsCounterpartRow) {
				// A Drop with an existing counterpart row becomes Insert when updateable and Skip
				// otherwise, and true reports the replacement.
				action = _updateable ? PerRowAction.Insert : PerRowAction.Skip;
				return true;
			}
			if (action == PerRowAction.Insert && existsCounterpartRow) {
				action = PerRowAction.Skip;
				return true;
			}
			return false;
		}

		public override bool CanPreventNestingOf(TableLinkBase otherLink, LinkDirection direction) {
			return false;
		}

		public abstract LinkSide GetSideOfMasterData();
	}
}
