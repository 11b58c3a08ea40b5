/*
 * Lowers the second argument of Substring calls by one, the inverse of
 * ToOneBasedNodeTransformVisitor, after the base visitor has transformed all of their arguments.
 */
using System;
using System.Globalization;

namespace JALMEFEN.Common.Parser.Visitors
{
    [PXInternalUseOnly]
    public class ToZeroBasedNodeTransformVisitor : DefaultNodeTransformVisitor
    {
        public override ExpressionNode Visit(FunctionNode node)
        {
            var funcNode = base.Visit(node) as FunctionNode;
            if (funcNode != null && NodeIs(funcNode, "Substring"))
            {
                // The node is edited in place and needs at least two arguments, since Arguments[1]
                // is read without a count check.
                var evalParamNode = funcNode.Arguments[1];

                var constant = evalParamNode as ConstantNode;
                // A boxed int constant is folded, so 1 becomes 0 with text "0"; anything else is
                // wrapped as (argument - 1).
                if (constant != null && constant.Value is int originalParam)
                {
                    var modifiedParam = originalParam - 1;
                    funcNode.Arguments[1] = new ConstantNode(constant.Type, modifiedParam.ToString(CultureInfo.InvariantCulture))
                    {
                        Value = modifiedParam
                    };
                }
                else
                {
                    funcNode.Arguments[1] = new BinaryOpNode(
                        Operator.Minus,
                        evalParamNode,
                        new ConstantNode(ValueType.Numeric, "1") { Value = 1 });
                }
            }

            return funcNode;
        }
    }
}
