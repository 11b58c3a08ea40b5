using System;
using System.Linq;
using System.Xml.Linq;

namespace JALMEFEN.BulkInsert.SpecialUpgrade.UserReports
{
	/// <summary>
	/// Abstract upgrader for modifying a function calling into Valrirex formulas
	/// (functions used in formulas should start with = and be changed in attributes
	/// also including function params in the end of search required to properly handle
	/// multi parameter functions)
	/// example:
	/// =InStrRev(Trim($Content$]),SELECT MAX(JAMSProductLinkCategory.JAMSProductLinkCategoryID) FROM JAMSProductLinkCategory INNER JOIN JAMSProductLink ON JAMSProductLink.JAMSProductLink = JAMSProductLinkCategory.JAMSProductLink WHERE JAMSProductLink.JAMSProductBookmark = $Content$,\)
	/// = FunctionToSearch - InStrRev
	/// includes also most comond use cases calls
	/// </summary>
	public abstract class FunctionUsageUpgrader : UserReportUpgrader
	{
		public abstract int MaxVersionToUpgradeFrom { get; }

		public abstract int OrderNumber { get; }

		/// <summary>
		/// Name of the function to search in the report
		/// </summary>
		public abstract string FunctionToSearch { get; }

		private const string FormulaMark = "=";

		/// <summary>
		/// Returns false at once when the function name is absent, so documents without it are
		/// never walked.
		/// </summary>
		public bool Upgrade(XElement entity)
		{
			if (entity == null || !HasFunction(entity))
				return false;

			int changesCounter = 0;

			// Only text nodes and attribute values that start with "=" after leading whitespace
			// and contain the name after their first character are treated as formulas.
			var functionsToConvert = entity.DescendantNodesAndSelf()
				.Where(x => x is XText text && HasFunction(text.Value))
				.Select(x => x as XText)
				.Where(x => x != null);

			var functionsToConvertAttributes = entity.DescendantNodesAndSelf()
				.Where(x => (x as XElement)?.HasAttributes == true)
				.SelectMany(x => (x as XElement).Attributes())
				.Where(x => HasFunction(x.Value));

			foreach (var functionNode in functionsToConvert)
			{
				// Each change is written straight back to the node or attribute, so later matches
				// in the same value are found in the updated text.
				ReplaceFunctionUsageInFormula(functionNode.Value, x => functionNode.Value = x);
			}

			foreach (var functionAttribute in functionsToConvertAttributes)
			{
				ReplaceFunctionUsageInFormula(functionAttribute.Value, x => functionAttribute.Value = x);
			}

			return changesCounter > 0;

			void ReplaceFunctionUsageInFormula(string valueWithFunction, Action<string> applyNewValue)
			{
				int position = 0;
				// Caps the loop at length / name length iterations. Example: a 40-character value
				// with "InStrRev" runs at most 5 times, which bounds the loop even when each edit
				// grows the text.
				int counter = valueWithFunction.Length / FunctionToSearch.Length;
				while ((position = valueWithFunction.IndexOf(FunctionToSearch, position,
					StringComparison.OrdinalIgnoreCase)) >= 0 && counter > 0)
				{
					counter--;

					int functionEndPosition = FindFunctionEnd(valueWithFunction, position);
					if (functionEndPosition >= 0)
					{
						var (wasModified, newValue) = ModifyFunctionUsage(valueWithFunction, position, functionEndPosition);

						if (wasModified)
						{
							changesCounter++;
							applyNewValue(newValue);
							valueWithFunction = newValue;
						}
					}

					// Searching resumes one character after the match start, so a nested call of
					// the same function is found as well.
					position++;
				}
			}
		}

		/// <summary>
		/// Returns the index of the ")" that closes the first "(" after the name, or -1 if the
		/// brackets never balance. Brackets inside string literals are counted too.
		/// </summary>
		private int FindFunctionEnd(string text, int startPosition)
		{
			int bracketCounter = 0;
			bool wasBracketOpened = false;
			for (int i = startPosition + FunctionToSearch.Length; i < text.Length; i++)
			{
				char c = text[i];
				if (c == '(')
					bracketCounter++;
				if (c == ')')
					bracketCounter--;
				if (bracketCounter > 0)
					wasBracketOpened = true;
				else if (wasBracketOpened && bracketCounter == 0)
					return i;
			}

			return -1;
		}

		/// <summary>
		/// Modifies the function usage and returns new value if usage updated or throws an exception and rolls back uprgade.
		/// </summary>
		/// <param name="valueWithFunction">Full value with function usage</param>
		/// <param name="functionStartPosition">Function 'function' start position</param>
		/// <param name="functionEndPosition">Function 'function' end postion</param>
		/// <returns>true for modified formula and false if not and new value</returns>
		protected abstract (bool wasModified, string newValue) ModifyFunctionUsage(string valueWithFunction,
			int functionStartPosition, int functionEndPosition);

		private bool HasFunction(string value)
		{
			return value?.TrimStart().StartsWith(FormulaMark) == true &&
				   value.IndexOf(FunctionToSearch, StringComparison.OrdinalIgnoreCase) > 0;
		}

		private bool HasFunction(XElement entity)
		{
			return entity.ToString().IndexOf(FunctionToSearch, StringComparison.OrdinalIgnoreCase) > 0;
		}
	}
}
