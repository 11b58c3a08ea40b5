/*
 * Parses the value text of a ResetColumn rule into a small tree: a constant, a bracketed column
 * reference, or a TrimToOrig formula wrapping another value, each optionally followed by "@"
 * conditions. Evaluate checks the conditions and, when any holds or there are none, lets the
 * concrete subclass compute the replacement; otherwise it hands back the row's own value for the
 * column, leaving it unchanged. ToString renders a rule back to text, conditions included.
 */
using JALMEFEN.DbServices.Model.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace JALMEFEN.BulkInsert
{
  public abstract class ResetValue
  {
    protected const string TrimToOrigFormula = "TrimToOrig";
    protected const string ConditionPrefix = "@";
    internal const string NullValue = "NULL";
    internal const string EqualsOperator = "=";
    internal const string NotEqualsOperator = "!=";

    public ResetValueEqualsPredicate[] Conditions { get; protected set; }

    /// <summary>
    /// Conditions are OR-ed. When none holds, the result is still true, with the column's current
    /// value as the replacement.
    /// </summary>
    public bool Evaluate(TableColumn column, Func<string, object> fnColumnValueByName, out object replacement)
    {
      if(Conditions == null || !Conditions.Any() || Conditions.Any(cond => cond.Verify(column, fnColumnValueByName)))
        return EvaluateImpl(column, fnColumnValueByName, out replacement);

      replacement = fnColumnValueByName(column.Name);
      return true;
    }

    protected abstract bool EvaluateImpl(TableColumn column, Func<string, object> fnColumnValueByName, out object replacement);

    public static ResetValue Parse(string value)
    {
      // Only the exact text "NULL", compared case-sensitively, gives a null constant; the check
      // runs before the "@" split.
      if (value == NullValue)
        return new ResetValueConstant(null);

      List<ResetValueEqualsPredicate> conditionsSet = new List<ResetValueEqualsPredicate>();

      if (value.Contains(ConditionPrefix))
      {
        // Example: "[ColB]@Status="A"@Type!=X" gives value "[ColB]", a predicate Status equals A
        // with the quotes trimmed, and a negated predicate Type on X. Pieces that do not split
        // into exactly two parts are dropped, and values stay strings.
        string[] parts = value.Split(new[] { ConditionPrefix }, StringSplitOptions.RemoveEmptyEntries);

        if (parts.Length > 1)
        {
          for (int nCondition = 1; nCondition < parts.Length; nCondition++)
          {
            string[] condition = parts[nCondition].Split(new[] { NotEqualsOperator, EqualsOperator }, StringSplitOptions.RemoveEmptyEntries);
            if (condition.Length == 2)
            {
              conditionsSet.Add(new ResetValueEqualsPredicate(condition[0], condition[1].Trim('\"'),
                parts[nCondition].Contains(NotEqualsOperator)));
            }
          }

          value = parts[0];
        }
      }

      // Trim removes every leading and trailing bracket, so "[Name]" refers to column Name.
      if (value.StartsWith("[") && value.EndsWith("]"))
        return new ResetValueColumn(value.Trim('[', ']')) {Conditions = conditionsSet.ToArray()};

      string trimToOrigFormulaKey = TrimToOrigFormula + "(";
      if (value.StartsWith(trimToOrigFormulaKey) && value.EndsWith(")"))
      {
        // The text between "TrimToOrig(" and the last ")" is parsed recursively, so
        // "TrimToOrig([Name])" wraps a column reference; any "@" inside it was already split off
        // at the outer level.
        return new ResetValueTrimOrigFormula(Parse(value.Substring(trimToOrigFormulaKey.Length,
          value.LastIndexOf(")", StringComparison.Ordinal) - trimToOrigFormulaKey.Length)))
        { Conditions = conditionsSet.ToArray() };
      }
      
      // Any other text is a string constant.
      return new ResetValueConstant(value) {Conditions = conditionsSet.ToArray()};
    }

    public override string ToString()
    {
      if(Conditions == null)
        return string.Empty;

      StringBuilder sb = new StringBuilder();

      // Conditions are appended with no separator between them.
      foreach(var condition in Conditions)
        sb.Append(condition.ToString());

      return sb.ToString();
    }
  }

  public class ResetValueEqualsPredicate
  {
    public string Column { get; protected set; }

    public object Value { get; protected set; }

    public bool Negative { get; protected set; }

    public ResetValueEqualsPredicate(string column, object value, bool notEquals)
    {
      Column = column;
      Value = value;
      Negative = notEquals;
    }

		public virtual bool Verify(TableColumn column, Func<string, object> fnColumnValueByName)
		{
			// object.Equals compares the row value with the value parsed from config, so the type
			// must match as well; Negative flips the result.
			return Negative != object.Equals(fnColumnValueByName(Column), Value);
		}

    public override string ToString()
    {
      string operatorText = Negative ? ResetValue.NotEqualsOperator : ResetValue.EqualsOperator;

      string valueText = Value == null ? ResetValue.NullValue : Value.ToString();
      StringBuilder sb = new StringBuilder($"{Column} {operatorText} {valueText}");

      return sb.ToString();
    }
  }

  public class ResetValueConstant : ResetValue
  {
    public object Value { get; protected set; }

    public ResetValueConstant(object value)
    {
      Value = value;
    }

    protected override bool EvaluateImpl(TableColumn column, Func<string, object> fnColumnValueByName, out object replacement)
    {
      replacement = Value;
      return true;
    }

    public override string ToString()
    {
      string valueText = Value == null ? NullValue : Value.ToString();
      StringBuilder sb = new StringBuilder(" = " + valueText);

      string conditionString = base.ToString();
      if (!string.IsNullOrEmpty(conditionString))
        sb.Append(ConditionPrefix + conditionString);

      return sb.ToString();
    }
  }

  public class ResetValueColumn : ResetValue
  {
    public string Column { get; protected set; }

    public ResetValueColumn(string column)
    {
      Column = column;
    }

    protected override bool EvaluateImpl(TableColumn column, Func<string, object> fnColumnValueByName, out object replacement)
    {
      // An empty column name yields false and a null replacement.
      if(string.IsNullOrEmpty(Column))
      {
        replacement = null;
        return false;
      }

      replacement = fnColumnValueByName(Column);
      return true;
    }

    public override string ToString()
    {
      StringBuilder sb = new StringBuilder(Column);
      sb.AppendLine(base.ToString());
      return sb.ToString();
    }
  }

  public class ResetValueTrimOrigFormula : ResetValue
	{
    public ResetValue Child { get; protected set; }

    public ResetValueTrimOrigFormula(ResetValue child)
		{
      Child = child;
		}

		/// <summary>
		/// Fits the child's value to the length of the original value's text, cutting it or padding
		/// it with spaces on the right. Example: original "ABCDE" with child "XY" gives "XY   ",
		/// with child "LONGER" gives "LONGE".
		/// </summary>
		protected override bool EvaluateImpl(TableColumn column, Func<string, object> fnColumnValueByName, out object replacement)
		{
			object origValue = fnColumnValueByName(column.Name);
			if (origValue == null)
			{
				replacement = null;
				return false;
			}

			string trimmingValue = origValue.ToString();

      // The child is evaluated against the same column, so its own conditions apply; a null
      // original or child value gives false.
      if(!Child.Evaluate(column, fnColumnValueByName, out object childValue) || childValue == null)
      {
        replacement = null;
        return false;
      }

			string childValueString = childValue.ToString();
			if(childValueString.Length > trimmingValue.Length)
				childValueString = childValueString.Substring(0, trimmingValue.Length);
			if(childValueString.Length < trimmingValue.Length)
				childValueString = childValueString.PadRight(trimmingValue.Length);

			replacement = childValueString;

      return true;
		}

    public override string ToString()
		{
      StringBuilder sb = new StringBuilder($"{TrimToOrigFormula}({Child})");
			sb.AppendLine(base.ToString());
			return sb.ToString();
		}
	}
}
