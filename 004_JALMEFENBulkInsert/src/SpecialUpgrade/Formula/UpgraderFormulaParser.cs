/*
 * Configures the shared ExpressionParser for formula upgrades: it supplies an empty context and a
 * plain name node, and reports no name as an aggregate. The private constructor means instances
 * come only from the static Parse, with one parser per formula text.
 */
using System;

using JALMEFEN.Common;
using JALMEFEN.Common.Parser;
using JALMEFEN.Common.Extensions;

#nullable disable

namespace JALMEFEN.BulkInsert.SpecialUpgrade.Formula
{
	internal class UpgraderFormulaParser : ExpressionParser
	{
		private UpgraderFormulaParser(string text) : base(text)
		{
		}

		public static ExpressionNode Parse(string formula)
		{
			return new UpgraderFormulaParser(formula).Parse();
		}

		protected override ParserContext CreateContext()
		{
			return new UpgraderExpressionContext();
		}

		protected override NameNode CreateNameNode(ExpressionNode node, string tokenString)
		{
			return new UpgraderNameNode(node, tokenString, Context);
		}

		protected override bool IsAggregate(string nodeName)
		{
			return false;
		}

		protected override void ValidateName(NameNode node, string tokenString)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Adds nothing to NameNode; it lets CreateNameNode build a concrete name node bound to
		/// this parser's context.
		/// </summary>
		private class UpgraderNameNode : NameNode
		{
			public UpgraderNameNode(ExpressionNode node, string name, ParserContext context) : base(node, name, context)
			{
			}
		}

		public class UpgraderExpressionContext : ParserContext
		{
		}
	}
}
