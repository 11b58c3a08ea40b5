/*
 * Restricts a weak link so that it is followed only when a configured field is null or empty. The
 * field name comes from the required 'isEmpty' custom property, which InitializeCustomProperties
 * reads and GetCustomProperties writes back. The join keeps the base link's condition and ANDs it
 * with a null-or-empty-string test on that field.
 */
using System;
using System.Collections.Generic;
using JALMEFEN.DbServices.QueryObjectModel;

namespace JALMEFEN.DbServices.Model.ImportExport.Links
{
	public class TableLinkWeakIfEmpty : TableLinkWeak
	{
		const string FieldPropertyName = "isEmpty";
		private string _field;

		public TableLinkWeakIfEmpty(string sourceTable, string targetTable, IEnumerable<Tuple<string, string>> columns = null)
			: base(sourceTable, targetTable, columns)
		{
		}

		public override void InitializeCustomProperties(IDictionary<string, string> properties)
		{
			base.InitializeCustomProperties(properties);
			string val;
			if (properties.TryGetValue(FieldPropertyName, out val))
			{
				this._field = val;
			}
			else
			{
				throw new Exception("You should define a field which will be checked for emptiness for for this type of link.");
			}
		}

		public override IDictionary<string, string> GetCustomProperties()
		{
			var dict = base.GetCustomProperties();
			dict[FieldPropertyName] = _field;
			return dict;
		}


		public override YaqlCondition GetJoinToFollowLink(LinkDirection direction, string sourceAlias, string targetAlias)
		{
			var baseJoin = Yaql.parethesis(base.GetJoinToFollowLink(direction, sourceAlias, targetAlias));

			// The field is read from the source alias for SourceToTarget and from the target alias
			// for any other direction.
			string tableAlias = direction == LinkDirection.SourceToTarget ? sourceAlias : targetAlias;
			var srcCol = Yaql.column(this._field, tableAlias);
			return Yaql.and(baseJoin, 
				Yaql.parethesis(Yaql.or(Yaql.isNull(srcCol), Yaql.eq(srcCol, Yaql.emptyString))));
		}
	}
}
