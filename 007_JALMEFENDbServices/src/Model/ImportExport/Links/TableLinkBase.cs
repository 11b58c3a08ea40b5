using JALMEFEN.DbServices.Model.DataSet;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.QueryObjectModel;
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Text;

namespace JALMEFEN.DbServices.Model.ImportExport.Links
{
	/// <summary>
	/// Links describe relations between different tables in a symmetric way, so there is no complicated relations between tuple of columns in "Constraints" parameter.
	/// <para>
	/// Specific links that describe more complex relations should be derived from
	/// TableLinkBase and used as utility classes by Constraint methods (populate values for foreign keys or populate columns in slave tables). See "ensure zero-sum" constraint for example.
	/// </para>
	/// </summary>
	public abstract class TableLinkBase
	{
		/// <summary>
		/// Stores tablename and the list of fields being linked with different predicates.
		/// 
		/// For example in the link from "unitable" A) table and "Company" B) table, there will be A= "unitable", B= "Company" together with column list like (Pair("RecordID","CuryID"), Pair("CompanyID","CompanyID")) 
		/// </summary>
		/// <param name="sourceTable"></param>
		/// <param name="targetTable"></param>
		protected TableLinkBase(string sourceTable, string targetTable) {
			SourceTable = sourceTable;
			TargetTable = targetTable;
		}

		/// <summary>
		/// Returns a predicat for join conditions between corresponding columns of two tables in a direction specified.
		/// Transform "A link B" to "Link(A,B)  == Link(B,A) == Link(B(-1), A(-1)) ==(SourceField(TargetTable) == TargetField(SourceTable))  && {(SourceField == TargetField) for every SourceField from Columns}"
		/// </summary>
		/// <param name="direction"></param>
		/// <param name="sourceAlias"></param>
		/// <param name="targetAlias"></param>
		/// <returns></returns>
		public virtual YaqlCondition GetJoinToFollowLink(LinkDirection direction, string sourceAlias, string targetAlias) {
			if (direction != LinkDirection.TargetToSource && direction != LinkDirection.SourceToTarget)
				throw new InvalidOperationException("Cannot build a join link without a definite direction");

			// The inverse join drops pairs whose target column is "CompanyID", and the forward
			// join drops pairs whose source column is "CompanyID". With pairs (RecordID, CuryID),
			// (CompanyID, CompanyID), only source.RecordID = target.CuryID remains.
			if (direction != LinkDirection.SourceToTarget)
				return
					Yaql.and(
							Columns.Where(c => c.Item2 != "CompanyID")
								.Select(pair => Yaql.eq(Yaql.column(pair.Item2, sourceAlias), Yaql.column(pair.Item1, targetAlias))));

			return
				Yaql.and(
						Columns.Where(c => c.Item1 != "CompanyID")
							.Select(pair => Yaql.eq(Yaql.column(pair.Item1, sourceAlias), Yaql.column(pair.Item2, targetAlias))));
		}

		/// <summary>
		/// Gets the name of the table at the given side of the link.
		/// </summary>
		public string GetTableNameFor(LinkSide side) {
			return side == LinkSide.Source ? SourceTable : TargetTable;
		}


		/// <summary>
		/// Column lists exclude "CompanyID" the same way as the join, so projections and joined-row
		/// lookups line up with the join predicate. The comparison is case sensitive here.
		/// </summary>
		public IEnumerable<string> GetColumnNamesFor(LinkSide side) {
			return Columns.Select(pair => side == LinkSide.Source ? pair.Item1 : pair.Item2).Where(cn => cn != "CompanyID");
		}

		public override bool Equals(object obj) {
			if (ReferenceEquals(null, obj)) return false;
			if (ReferenceEquals(this, obj)) return true;
			var other = obj as TableLinkBase;
			return other != null && Equals(other);
		}

		/// <summary>
		/// Columns is compared by reference, so two links with the same table names but separate
		/// column lists are not equal; GetHashCode follows the same rule.
		/// </summary>
		protected bool Equals(TableLinkBase other) {
			return Equals(Columns, other.Columns) && string.Equals(SourceTable, other.SourceTable) && string.Equals(TargetTable, other.TargetTable);
		}

		/// <summary>
		/// A link is circular when both table names match ignoring case; GetSideOfTable throws for
		/// such links.
		/// </summary>
		public bool IsCircular {
			get { return SourceTable.Equals(TargetTable, StringComparison.OrdinalIgnoreCase); }
		}

		public readonly List<Tuple<string, string>> Columns = new List<Tuple<string, string>>();

		/// <summary>
		/// Name of the table at the side of the link
		/// </summary>
		public string SourceTable { get; private set; }

		/// <summary>
		/// Name of the table at the other side of the link
		/// </summary>
		public string TargetTable { get; private set; }

		public string LinkName { get; set; }

        public bool CanRecursivellyNest;

        public bool? IncludeParents;

        public bool CanSplitLocation;

        public bool Mutable;

        public string UniqueKeysString;

        public LinkSide? ForbidChagesOn;

		public virtual bool IsRealTable(LinkSide side) {
			return true;
		}

		public override int GetHashCode() {
			unchecked {
				// Hash combines the column list reference and both table names with factor 397;
				// unchecked lets the multiplication wrap instead of throwing.
				int hashCode = ((Columns != null ? Columns.GetHashCode() : 0) * 397) ^ (SourceTable != null ? SourceTable.GetHashCode() : 0);
				hashCode = (hashCode * 397) ^ (TargetTable != null ? TargetTable.GetHashCode() : 0);
				return hashCode;
			}
		}

		public abstract bool CanFollowLink(LinkDirection direction, TraversingTask purpose);

		/// <summary>
		/// Any side other than Source prints the arrow reversed, for example "Weak Link: B &lt;-
		/// A".
		/// </summary>
		public string SideToShortString(LinkSide side) {
			switch (side) {
				case LinkSide.Source:
					return string.Format("{0} Link: {1} -> {2}", GetType().Name.Replace("TableLink", String.Empty), SourceTable, TargetTable);
				default:
					return string.Format("{0} Link: {2} <- {1}", GetType().Name.Replace("TableLink", String.Empty), SourceTable, TargetTable);
			}
		}

		public override string ToString() {
			return ToString(LinkDirection.SourceToTarget);
		}

		/// <summary>
		/// Only the two definite directions are accepted; Undefined throws. Source columns are
		/// listed first, then target columns, and " [INVERSE]" marks the target-to-source
		/// direction.
		/// </summary>
		public string ToString(LinkDirection direction) {
			if (direction != LinkDirection.TargetToSource && direction != LinkDirection.SourceToTarget)
				throw new InvalidOperationException("Cannot build a join link without a definite direction");

			string columns = string.Join(", ", Columns.Select(t => t.Item1));
			string otherColumns = string.Join(", ", Columns.Select(t => t.Item2));

			string dirString = direction == LinkDirection.SourceToTarget ? string.Empty : " [INVERSE]";
			string linkNameString = string.IsNullOrWhiteSpace(LinkName) ? string.Empty : " '" + LinkName + "'";

			return string.Format("{0} Link{6}: {1} ({3}) -> {2} ({4}){5}", GetLinkType(),
				SourceTable,
				TargetTable,
				columns,
				otherColumns,
				dirString,
				linkNameString);
		}

		public virtual string GetLinkType() {
			return GetType().Name.Replace("TableLink", string.Empty);
		}

		internal virtual int GetMaxIterations(LinkDirection direction) {
			return 1;
		}


		/// <summary>
		/// Returns True, if the link was found guilty
		/// </summary>
		/// <returns></returns>
		public virtual bool ReplaceAction(ref PerRowAction action, bool isRowFromDatabase, bool existsCounterpartRow) {
			return false;
		}

		/// <summary>
		/// By default a row nests only when the link is walked from target to source.
		/// </summary>
		public virtual bool CanBeNested(LinkDirection direction) {
			return direction == LinkDirection.TargetToSource;
		}

		/// <summary>
		/// Whether this link can prevent nesting if there is an other link which forbids nesting in this
		/// relationship
		/// (normally, TargetToSource?)
		/// </summary>
		public virtual bool CanPreventNestingOf(TableLinkBase otherLink, LinkDirection direction) {
			return true;
		}

		/// <summary>
		/// Matches ignore case. Throws when the table is on both sides or on neither.
		/// </summary>
		public LinkSide GetSideOfTable(string tableName) {
			var fromSource = tableName.Equals(SourceTable, StringComparison.OrdinalIgnoreCase);
			var toTarget = tableName.Equals(TargetTable, StringComparison.OrdinalIgnoreCase);

			if (fromSource && !toTarget)
				return LinkSide.Source;
			if (!fromSource && toTarget)
				return LinkSide.Target;
			if (fromSource && toTarget)
				throw new InvalidOperationException("The link is circular, cannot choose a singel side for " + tableName);

			throw new InvalidOperationException(string.Format("Table {0} does not particiate in this link", tableName));
		}

		/// <summary>
		/// This overload compares with the current culture and case sensitively, unlike
		/// GetOtherTableIgnoreCase; when both sides match, the source table is returned.
		/// </summary>
		public string GetOtherTable(string firstTable) {
			return GetOtherTable(firstTable, StringComparison.CurrentCulture);
		}

		private string GetOtherTable(string firstTable, StringComparison comparison) {
			bool isTarget = TargetTable.Equals(firstTable, comparison);
			bool isSource = SourceTable.Equals(firstTable, comparison);

			if (!isTarget && !isSource)
				throw new InvalidOperationException(firstTable + " table is not participating in this link");

			return isTarget ? SourceTable : TargetTable;
		}

		internal string GetOtherTableIgnoreCase(string firstTable) {
			return GetOtherTable(firstTable, StringComparison.OrdinalIgnoreCase);
		}

		public virtual LinkSide? GetSideForcedToBecomeRoot() {
			return null;
		}

		public virtual PxDataProjection MakeProjectionOf(PxDataTable pxTable, IEnumerable<object[]> rows, LinkSide linkSide) {
			return pxTable.MakeProjectionOf(rows, GetColumnNamesFor(linkSide));
		}

		/// <summary>
		/// For table A and B linked implicitly by type T SQL queries to use as nested rows:
		///    A left join B
		///    'A'+T+" asTypeField", A.Field1, etc 
		/// </summary>
		public virtual IEnumerable<object[]> SelectProjectionForNesting(IEnumerable<object[]> rows, List<TableColumn> columns, LinkSide linkSide) {
			// Each link column is located in the row layout ignoring case; a column that is not
			// found gives index -1 and fails on the row indexer.
			var indexesMaster = GetColumnNamesFor(linkSide)
				.Select(cn => columns.FindIndex(c => c.Name.Equals(cn, StringComparison.OrdinalIgnoreCase)))
				.ToArray();

			foreach (var row in rows) {
				var projRow = new object[indexesMaster.Length];
				for (var i = 0; i < indexesMaster.Length; i++) {
					projRow[i] = row[indexesMaster[i]];
				}
				yield return projRow;
			}
		}

		public virtual bool CanExcludeColumnInNestedXmlNode(string columnName, LinkSide side) {
			return true;
		}

		/// <summary>
		/// Copies each parent column (Item2) into the child column (Item1); subclasses change how a
		/// single value is carried.
		/// </summary>
		public virtual void LinkRowToParent(TableHeader th, object[] parentRow, TableHeader parentTable, object[] row) {
			foreach (var pair in Columns) {
				int ixRefd = parentTable.IndexOfColumn(pair.Item2);
				int ixThis = th.IndexOfColumn(pair.Item1);

				LinkColumnToParent(ixRefd, parentRow, ixThis, row);
			}
		}

		protected virtual void LinkColumnToParent(int ixRefd, object[] parentRow, int ixThis, object[] row) {
			row[ixThis] = parentRow[ixRefd];
		}

		/// <summary>
		/// Origin columns index the given row and destination columns index the linked table, so
		/// both lists must have the same length and order.
		/// </summary>
		public virtual List<object[]> SelectJoinedRows(PxDataRows mainTable, PxDataRows linkedTable, object[] dataRow, LinkDirection dir, OnDemandIndexSet onDemandIndex = null) {
			var mainIndexes = GetColumnNamesFor(dir.Origin()).Select(mainTable.IndexOfColumn).ToArray();
			var linkedIndexes = GetColumnNamesFor(dir.Destination()).Select(linkedTable.IndexOfColumn).ToArray();
			return linkedTable.SelectRowsInnerJoined(linkedIndexes, dataRow, mainIndexes, onDemandIndex);
		}

		public virtual void InitializeCustomProperties(IDictionary<string, string> properties) {
		}

		public virtual IDictionary<string, string> GetCustomProperties() {
			return new Dictionary<string, string>();
		}

		/// <summary>
		/// A comparers of the Joined rows tables. What is the proper meaning of the relation being duplicated. Used to postpone sharing of rows of information until all
		/// edits are made
		/// </summary>
		public virtual IEqualityComparer<object[]> GetProjectionComparer() {
			return _projComparer;
		}

		private static readonly IEqualityComparer<object[]> _projComparer = new ProjectionEqualityComparer();

		/// <summary>
		/// Arrays are equal when they have the same length and every element is equal through
		/// object.Equals; null elements hash to zero and are equal to each other.
		/// </summary>
		protected class ProjectionEqualityComparer : IEqualityComparer<object[]>
		{
			public bool Equals(object[] x, object[] y) {
				if (ReferenceEquals(x, y))
					return true;
				if (x == null || y == null)
					return false;

				if (x.Length != y.Length)
					return false;

				for (var i = 0; i < x.Length; i++) {
					if (!ValueEquals(x[i], y[i]))
						return false;
				}

				return true;
			}

			public int GetHashCode(object[] obj) {
				unchecked {
					int hash = 17;
					// Iterating a null array here throws; Equals returns false for null instead.
					foreach (var i in obj) {
						hash = hash * 23 + GetValueHashCode(i);
					}
					return hash;
				}
			}

			protected virtual int GetValueHashCode(object value) {
				return value == null ? 0 : value.GetHashCode();
			}

			protected virtual bool ValueEquals(object x, object y) {
				return Equals(x, y);
			}
		}
	}

	public class LinkAndItsDirection
	{
		public readonly TableLinkBase Link;

		public readonly LinkDirection Direction;

		/// <summary>
		/// Links are compared with TableLinkBase.Equals, so the same link object in opposite
		/// directions gives two different entries.
		/// </summary>
		public bool Equals(LinkAndItsDirection other) {
			return Equals(Link, other.Link) && Direction == other.Direction;
		}

		public override int GetHashCode() {
			unchecked {
				return ((Link != null ? Link.GetHashCode() : 0) * 397) ^ (int)Direction;
			}
		}

		public LinkAndItsDirection(TableLinkBase link, LinkDirection direction) {
			if (link == null)
				throw new ArgumentNullException("link");
			Direction = direction;
			Link = link;
		}

		public override string ToString() {
			return Link.ToString(Direction);
		}

		public override bool Equals(object obj) {
			if (ReferenceEquals(null, obj)) return false;
			return obj is LinkAndItsDirection && Equals((LinkAndItsDirection)obj);
		}

		/// <summary>
		/// Undefined stays Undefined when inverted.
		/// </summary>
		internal LinkAndItsDirection Invert() {
			return new LinkAndItsDirection(Link, Direction.Inverse());
		}

		public string AllColumnsToString() {
			var sb = new StringBuilder();

			Func<Tuple<string, string>, string> c1 = c => c.Item1;
			Func<Tuple<string, string>, string> c2 = c => c.Item2;
			// For target-to-source the target columns are written first, for example "(CuryID) =
			// (RecordID)".
			Func<Tuple<string, string>, string> cOrigin = Direction == LinkDirection.SourceToTarget ? c1 : c2;
			Func<Tuple<string, string>, string> cDest = Direction == LinkDirection.SourceToTarget ? c2 : c1;

			sb.Append('(').AppendJoinedByComma(Link.Columns, cOrigin).Append(") = (").AppendJoinedByComma(Link.Columns, cDest).Append(")");
			return sb.ToString();
		}
	}

	public static class LinksExtensions
	{
		public static LinkSide Other(this LinkSide side) {
			return side == LinkSide.Target ? LinkSide.Source : LinkSide.Target;
		}

		public static LinkDirection Inverse(this LinkDirection direction) {
			switch (direction) {
				case LinkDirection.SourceToTarget:
					return LinkDirection.TargetToSource;
				case LinkDirection.TargetToSource:
					return LinkDirection.SourceToTarget;
				default:
					return LinkDirection.Undefined;
			}
		}

		/// <summary>
		/// Origin and Destination throw for Undefined, so callers need a definite direction.
		/// </summary>
		public static LinkSide Destination(this LinkDirection direction) {
			switch (direction) {
				case LinkDirection.SourceToTarget:
					return LinkSide.Target;
				case LinkDirection.TargetToSource:
					return LinkSide.Source;
				default:
					throw new InvalidOperationException("The links in invalid, cannot return a thing");
			}
		}

		public static LinkSide Origin(this LinkDirection direction) {
			switch (direction) {
				case LinkDirection.SourceToTarget:
					return LinkSide.Source;
				case LinkDirection.TargetToSource:
					return LinkSide.Target;
				default:
					throw new InvalidOperationException("The links in invalid, cannot return a thing");
			}
		}
	}
}
