/*
 * Links rows of two tables through a URL: a source column holds a URL made of a base URL plus
 * query parameters taken from the link's columns. InitializeCustomProperties must run first,
 * because it sets the base URL that the other members read. The same building rules are used three
 * ways: as a LIKE join condition, as projected URL values for nested output, and as in-memory row
 * matching. A comparer treats URLs as equal when their known parameter values match, in any order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using JALMEFEN.DbServices.Model.DataSet;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.QueryObjectModel;

namespace JALMEFEN.DbServices.Model.ImportExport.Links
{
	public class TableLinkWeakByUrl : TableLinkWeak
	{
		/// <summary>
		/// Set only by InitializeCustomProperties; members that read it throw until then.
		/// </summary>
		private string _baseUrl;
		/// <summary>
		/// Optional query parameter names, matched to link columns by position; columns past its
		/// end use their own column name.
		/// </summary>
		private string[] _paramNames;

		public TableLinkWeakByUrl(string sourceTable, string targetTable, IEnumerable<Tuple<string, string>> columns = null)
			: base(sourceTable, targetTable, columns)
		{
			// Every column pair must name the same source field, since the whole URL sits in that
			// one source column; a differing Item1 throws.
			string sourceField = null;
			foreach (var col in this.Columns)
			{
				if (sourceField != null && sourceField != col.Item1)
				{
					throw new Exception("Source fields must be equal for this type of link.");
				}
				sourceField = col.Item1;
			}
		}

		public override IEqualityComparer<object[]> GetProjectionComparer()
		{
			// Target column names are replaced by position with configured parameter names, so the
			// comparer looks for the names the URL builders write.
			return new UrlEqualityComparer(_baseUrl, this.GetColumnNamesFor(LinkSide.Target).Select((c,i)=>_paramNames != null && i < _paramNames.Length ? _paramNames[i] : c));
		}

		/// <summary>
		/// Compares two strings under the base URL by their selected parameter values; any other
		/// value falls back to the base comparison.
		/// </summary>
		protected class UrlEqualityComparer : TableLinkBase.ProjectionEqualityComparer
		{
			private readonly string _baseUrl;
			private readonly HashSet<string> _urlParams;

			public UrlEqualityComparer(string baseUrl, IEnumerable<string> urlParams)
			{
				_baseUrl = baseUrl;
				_urlParams = new HashSet<string>(urlParams, StringComparer.OrdinalIgnoreCase);
			}

			/// <summary>
			/// Returns the values of known parameters sorted by name, so 'B?b=2&amp;a=1' and
			/// 'B?a=1&amp;b=2' with params {a,b} both yield ['1','2']; a URL without '?' yields
			/// nothing.
			/// </summary>
			private IEnumerable<string> GetParamsFromUrl(string url)
			{
				int ix = url.IndexOf('?');
				if (ix >= 0)
				{
					List<Tuple<string,string>> pairs = new List<Tuple<string, string>>();
					url = url.Substring(ix + 1, url.Length - ix - 1);
					foreach (string part in url.Split('&'))
					{
						// Splits at the first '=' only, so values may contain '='; a part without
						// '=' is dropped.
						string[] parts = part.Split(new []{'='}, 2);
						if (parts.Length == 2 && _urlParams.Contains(parts[0]))
						{
							pairs.Add(Tuple.Create(parts[0], parts[1]));
						}
					}

					return pairs.OrderBy(p => p.Item1, StringComparer.OrdinalIgnoreCase).Select(p => p.Item2);
				}

				return Enumerable.Empty<string>();
			}

			protected override bool ValueEquals(object x, object y)
			{
				string urlX = x as string;
				string urlY = y as string;
				if (urlX == null || urlY == null || !urlX.StartsWith(_baseUrl, StringComparison.OrdinalIgnoreCase) ||
				    !urlY.StartsWith(_baseUrl, StringComparison.OrdinalIgnoreCase))
				{
					return base.ValueEquals(x, y);
				}
				IEnumerable<string>paramsX = GetParamsFromUrl(urlX);
				IEnumerable<string>paramsY = GetParamsFromUrl(urlY);

				return paramsX.SequenceEqual(paramsY, StringComparer.OrdinalIgnoreCase);
			}

			protected override int GetValueHashCode(object value)
			{
				string url = value as string;
				if (url == null || !url.StartsWith(_baseUrl, StringComparison.OrdinalIgnoreCase))
				{
					return base.GetValueHashCode(value);
				}
				IEnumerable<string>urlParams = GetParamsFromUrl(url);

				// Built from the same name-sorted values that ValueEquals compares, so URLs with
				// equal parameters in any order hash alike.
				int hc = 17;
				foreach (string p in urlParams)
				{
					hc *= 23 + StringComparer.OrdinalIgnoreCase.GetHashCode(p);
				}
				return hc;
			}
		}

		public override void InitializeCustomProperties(IDictionary<string, string> properties)
		{
			base.InitializeCustomProperties(properties);

			string val;
			// The base URL is required; without it this throws.
			if (properties.TryGetValue("baseurl", out val))
			{
				this._baseUrl = val;
			}
			else
			{
				throw new Exception("You should define base URL for this type of link.");
			}

			// Parameter names come as a comma-separated list; an empty value leaves them unset.
			if (properties.TryGetValue("paramnames", out val) && !string.IsNullOrEmpty(val))
			{
				this._paramNames = val.Split(',');
			}

		}

		public override IDictionary<string, string> GetCustomProperties()
		{
			var ret = base.GetCustomProperties();
			ret["baseurl"] = _baseUrl;
			if (_paramNames != null && _paramNames.Length > 0)
			{
				ret["paramnames"] = String.Join(",", _paramNames);
			}
			return ret;
		}

		public override YaqlCondition GetJoinToFollowLink(LinkDirection direction, string sourceAlias, string targetAlias)
		{
			if (direction != LinkDirection.TargetToSource && direction != LinkDirection.SourceToTarget)
			{
				throw new InvalidOperationException("Cannot build a join link without a definite direction");
			}

			// CompanyID pairs are left out of the URL, and the first remaining pair's Item1 is the
			// URL column, so at least one non-CompanyID pair is needed or First throws.
			var refdCols = Columns.Where(c => (direction == LinkDirection.SourceToTarget ? c.Item1 : c.Item2) != "CompanyID").ToArray();

			string masterTableAlias = direction == LinkDirection.SourceToTarget ? sourceAlias : targetAlias;
			string refdTableAlias = direction == LinkDirection.SourceToTarget ? targetAlias : sourceAlias;

			var masterCol = Yaql.column(refdCols.First().Item1, masterTableAlias);
			YaqlScalar url = Yaql.constant(_baseUrl, SqlDbType.Variant);

			bool first = !_baseUrl.Contains("?");
			for (int i = 0; i < refdCols.Length; i++)
			{
				var refdCol = refdCols[i];
				string paramName = refdCol.Item2;
				if (_paramNames != null && i < _paramNames.Length)
				{
					paramName = _paramNames[i];
				}
				// Each referenced value is converted to varchar and appended as name=value; for
				// example base 'B' with columns id and type gives 'B?id=' + id + '&type=' + type.
				url = Yaql.concat(url, Yaql.constant<string>((first ? "?" : "&") + paramName + "=", SqlDbType.Variant),
								  Yaql.convert(Yaql.column(refdCol.Item2, refdTableAlias), SqlDbType.VarChar, -1));
				first = false;
			}

			// A trailing wildcard lets the stored URL carry more parameters after the built ones.
			url = Yaql.concat(url, Yaql.likeWildcard);
			return direction != LinkDirection.SourceToTarget
					   ? Yaql.like(masterCol, url)
					   : Yaql.like(url, masterCol);
		}

		public override IEnumerable<object[]> SelectProjectionForNesting(IEnumerable<object[]> rows, List<TableColumn> columns, LinkSide linkSide)
		{
			if (linkSide == LinkSide.Target)
			{
				var indexesMaster = GetColumnNamesFor(linkSide).Select(cn => columns.FindIndex(c => c.Name.Equals(cn, StringComparison.OrdinalIgnoreCase))).ToArray();
				foreach (var row in rows)
				{
					var newRow = new object[indexesMaster.Length];
					StringBuilder urlBuilder = new StringBuilder(_baseUrl);
					bool first = !_baseUrl.Contains("?");
					// Null values are skipped, so no parameter is written for them; base 'B',
					// values 5 and null with param names ['id'] give 'B?id=5'.
					for (int i = 0; i < indexesMaster.Length; i++)
					{
						int ixMaster = indexesMaster[i];
						var val = row[ixMaster];
						if (val != null && i < columns.Count)
						{
							string colName = columns[ixMaster].Name;
							if (_paramNames != null && i < _paramNames.Length)
							{
								colName = _paramNames[i];
							}
							urlBuilder.Append(first ? "?" : "&").Append(colName).Append("=").Append(val);
							first = false;
						}
					}

					string url = urlBuilder.ToString();
					// Every link column in the projected row gets the same URL, so each position
					// compares as that URL.
					for (int i = 0; i < indexesMaster.Length; i++)
					{
						newRow[i] = url;
					}

					yield return newRow;
				}
			}
			else
			{
				foreach (object[] row in base.SelectProjectionForNesting(rows, columns, linkSide))
				{
					yield return row;
				}
			}
		}

		public override bool CanExcludeColumnInNestedXmlNode(string columnName, LinkSide side)
		{
			// Link columns on the given side are always kept in the nested node.
			if (GetColumnNamesFor(side).Contains(columnName))
			{
				return false;
			}
			return base.CanExcludeColumnInNestedXmlNode(columnName, side);
		}

		protected override void LinkColumnToParent(int ixRefd, object[] parentRow, int ixThis, object[] row)
		{
			//by design URLs are not mathced to rows in HTML DOM
		}

		public override List<object[]> SelectJoinedRows(PxDataRows mainTable, PxDataRows linkedTable, object[] dataRow, LinkDirection dir, OnDemandIndexSet onDemandIndex = null)
		{
			// Indices of the link columns on the side the row comes from and on the side being
			// searched.
			var srcCols = GetColumnNamesFor(dir.Origin()).Select(mainTable.IndexOfColumn).ToArray();
			var targCols = GetColumnNamesFor(dir.Destination()).Select(linkedTable.IndexOfColumn).ToArray();

			var url = new StringBuilder(_baseUrl);

			// A base URL that already contains '?' continues with '&', like the other
			// builders.
			var first = !_baseUrl.Contains("?");
			for (int i = 0; i < srcCols.Length; i++)
			{
				int ixSrcCol = srcCols[i];
				string paramName = _paramNames != null && i < _paramNames.Length ? _paramNames[i] : mainTable.Columns[ixSrcCol].Name;
				var val = dataRow[ixSrcCol];
				if (val != null)
				{
					url.Append(first ? '?' : '&').Append(paramName).Append('=').Append(val);
					first = false;
				}
			}

			string prefix = url.ToString();

			List<object[]> res = new List<object[]>();
			foreach (var row in linkedTable.Rows)
			{
				foreach (int ixTargCol in targCols)
				{
					string targUrl = row[ixTargCol] as string;
					// A linked row matches when any target column holds the prefix followed by end
					// of string, '&' or '?'; with prefix 'B?id=5', 'B?id=5&x=1' matches but
					// 'B?id=50' does not.
					if (!string.IsNullOrEmpty(targUrl) && targUrl.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) &&
					    (targUrl.Length == prefix.Length || "&?".IndexOf(targUrl[prefix.Length]) >= 0))
					{
						res.Add(row);
						break;
					}
				}
			}

			return res;

		}
	}
}
