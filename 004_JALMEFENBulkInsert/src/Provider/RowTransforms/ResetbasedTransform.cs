/*
 * Rewrites row values in place from per-column lists of ResetValue rules and converts each rule's
 * result to the column's system type. TransformHeader must run first, because it records the
 * header that TransformRow uses to match row positions and column names. Before that call the
 * header is empty, so TransformRow returns rows unchanged. AddReset builds the rule lists,
 * ResetsEquals compares the rule sets of two transforms in order, and ResetsToString lists them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using JALMEFEN.DbServices.Model.Entities;

namespace JALMEFEN.BulkInsert.Provider.RowTransforms
{
	/// <summary>
	/// Transformation that converts values according to defined <seealso cref="ResetValue"/>.
	/// </summary>
	public class ResetbasedTransform : IRowTransform
	{
		/// <summary>
		/// Keys ignore case, so "Id" and "ID" share one list. List order is priority, because
		/// TransformRow stops at the first rule that stores a value.
		/// </summary>
		protected readonly Dictionary<string, List<ResetValue>> Resets =
			new Dictionary<string, List<ResetValue>>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// Rows must have the same column order as this header, since TransformRow reads and writes
		/// row[i] by header position.
		/// </summary>
		private readonly List<TableColumn> header = new List<TableColumn>();

		public List<TableColumn> TransformHeader(List<TableColumn> original)
		{
			header.Clear();
			header.AddRange(original);
			// The header passes through unchanged; this transform only rewrites values.
			return original;
		}

		public object[] TransformRow(object[] row)
		{
			// Rules read other columns of the same row through this lookup. Bit values come back
			// as "1" for true and "0" for anything else. Because row is rewritten in place, rules
			// on later columns see values that earlier columns already reset.
			Func<string, object> columnValue = columnName =>
			{
				int index = TableHeader.IndexOfColumn(header, columnName);
				var value = row[index];
				if (value == null) return null;
				if (header[index].Type == System.Data.SqlDbType.Bit)
				{
					if (!true.Equals(value)) return "0";
					return "1";
				}
				return value;
			};
			for (int i = 0; i < this.header.Count; i++)
			{
				var column = this.header[i];
				object newValue = null;
				object original = row[i];
				// Columns without rules keep their value and skip the null check below.
				if (Resets.TryGetValue(column.Name, out List<ResetValue> columnResets))
				{
					foreach (var columnReset in columnResets)
					{
						if (columnReset.Evaluate(column, columnValue, out object resetValue))
						{
							// A matching rule that yields null writes null and ends the loop; the
							// check below then rejects it for non-nullable columns.
							if (object.Equals(resetValue, null))
							{
								row[i] = null;
								break;
							}
							Type resetValueType = resetValue.GetType();
							string resetStringValue = resetValue.ToString();
							// Conversions are tried in this order: exact type match, string to
							// bool, string to int, any IConvertible column type, Guid, byte array.
							Type columnType = column.SystemType;
							// simple assing
							if (resetValueType == columnType) newValue = resetValue;
							// special bool conversion
							else if (resetValueType == typeof(string) && columnType == typeof(bool))
							{
								// For example, "1", "TRUE" and "true" give true, while "0" or
								// "yes" give false.
								newValue = resetStringValue == "1" || "true".Equals(resetStringValue, StringComparison.OrdinalIgnoreCase);
							}
							else if (resetValueType == typeof(string) && columnType == typeof(int))
							{
								// int.Parse throws on non-numeric text such as "abc".
								newValue = int.Parse(resetStringValue);
							}
							// convert number system types
							else if (typeof(IConvertible).IsAssignableFrom(columnType))
							{
								// Convert.ChangeType throws when the value can't be converted, for
								// example "abc" into a decimal column.
								newValue = Convert.ChangeType(resetValue, columnType);
							}
							// string to guid
							else if (columnType == typeof(Guid))
							{
								newValue = new Guid(resetStringValue);
							}
							// assign byte array (has to be at end)
							else if (columnType == typeof(byte[]))
							{
								// The new array is zero-filled. Its length is the string length,
								// less two when 'x' sits at index 0 to 2, so "0x1234" gives 4
								// bytes and "1234" also gives 4.
								int markerIndex = resetStringValue.IndexOf('x');
								newValue = markerIndex < 3 && markerIndex >= 0 && resetStringValue.Length > 2 ?
									new byte[resetStringValue.Length - 2] :
									new byte[resetStringValue.Length];
							}
							else
							{
								throw new Exception($"Can't set value '{resetValue}' into column '{column.Name}'.");
							}
							// When this check fails, the loop moves on to the next rule for the
							// column.
							if (newValue != null && original != newValue)
							{
								row[i] = newValue;
								break;
							}
						}
					}
					// Runs after the rules too when a rule has just set null or no rule matched,
					// so a non-nullable column left without a value then throws.
					if (row[i] == null && !column.IsNullable)
					{
						throw new Exception($"Can't set null value into column '{column.Name}'.");
					}
				}
			}
			return row;
		}

		/// <summary>
		/// Remove all pre-defined values.
		/// </summary>
		public void Clear()
		{
			Resets.Clear();
		}

		/// <summary>
		/// Add new equality check. Can occur multiple times for one column.
		/// </summary>
		public void AddReset(string columnName, ResetValue resetValue)
		{
			// The first rule for a column creates its list; later ones append, so earlier rules
			// keep priority.
			if (!Resets.TryGetValue(columnName, out List<ResetValue> values))
			{
				values = new List<ResetValue>();
				Resets.Add(columnName, values);
			}
			values.Add(resetValue);
		}

		private bool ResetConstantsEquals(ResetValueConstant currentConstant, ResetValueConstant otherConstant)
		{
			// other is null when it isn't a constant, so the result is false unless this
			// constant's Value is null too.
			return currentConstant.Value == otherConstant?.Value;
		}

		private bool ResetColumnEquals(ResetValueColumn currentColumn, ResetValueColumn otherColumn)
		{
			return currentColumn.Column.Equals(otherColumn?.Column);
		}

		/// <summary>
		/// Null arrays only equal each other. Otherwise entries are compared by position on Column
		/// (case-sensitive), Value and Negative, so the same conditions in another order are
		/// unequal.
		/// </summary>
		private bool ResetValueConditionsEquals(ResetValueEqualsPredicate[] currentConditions, ResetValueEqualsPredicate[] otherConditions)
		{
			if (currentConditions == null && otherConditions == null)
			{
				return true;
			}
			if (currentConditions == null && otherConditions != null)
			{
				return false;
			}
			if (currentConditions != null && otherConditions == null)
			{
				return false;
			}
			if (currentConditions.Length != otherConditions.Length)
			{
				return false;
			}
			for (int i = 0; i < currentConditions.Length; i++)
			{
				var current = currentConditions[i];
				var other = otherConditions[i];
				if (!string.Equals(current.Column, other.Column))
				{
					return false;
				}
				if (current.Value != other.Value)
				{
					return false;
				}
				if (current.Negative != other.Negative)
				{
					return false;
				}
			}
			return true;
		}

		private bool ResetValuesEqual(ResetValue currentValue, ResetValue otherValue)
		{
			// Conditions are checked first, then the concrete kind; a trim formula compares its
			// Child recursively. Any other ResetValue kind is judged on conditions alone.
			if (!ResetValueConditionsEquals(currentValue.Conditions, otherValue.Conditions))
			{
				return false;
			}
			if (currentValue is ResetValueConstant constant && !ResetConstantsEquals(constant, otherValue as ResetValueConstant))
			{
				return false;
			}
			if (currentValue is ResetValueColumn column && !ResetColumnEquals(column, otherValue as ResetValueColumn))
			{
				return false;
			}
			if (currentValue is ResetValueTrimOrigFormula trimOrigFormula)
			{
				if (!(otherValue is ResetValueTrimOrigFormula otherTrimOrigFormula) || !ResetValuesEqual(trimOrigFormula.Child, otherTrimOrigFormula.Child))
				{
					return false;
				}
			}
			return true;
		}

		public bool ResetsEquals(ResetbasedTransform otherTransform)
		{
			// A null other makes the count comparison unequal, so the method returns false without
			// dereferencing it.
			if (this.Resets.Count != otherTransform?.Resets.Count)
			{
				return false;
			}
			foreach (string key in this.Resets.Keys)
			{
				// Key lookup ignores case, matching the dictionary's comparer.
				if (!otherTransform.Resets.TryGetValue(key, out var otherValues))
				{
					return false;
				}
				List<ResetValue> currentValues = this.Resets[key];
				if (currentValues.Count != otherValues.Count)
				{
					return false;
				}
				for (int i = 0; i < currentValues.Count; i++)
				{
					var current = currentValues[i];
					var other = otherValues[i];
					if (!ResetValuesEqual(current, other))
					{
						return false;
					}
				}
			}
			return true;
		}

		public string ResetsToString()
		{
			var stringBuilder = new StringBuilder();
			foreach (var columnResets in Resets)
			{
				foreach (var reset in columnResets.Value)
				{
					stringBuilder.Append(columnResets.Key);
					stringBuilder.AppendLine(reset.ToString());
				}
			}
			return stringBuilder.ToString();
		}
	}
}
