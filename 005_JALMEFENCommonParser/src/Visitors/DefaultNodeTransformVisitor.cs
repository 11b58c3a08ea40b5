/*
 * Walks an expression tree and returns a possibly rewritten tree, with one overridable method per
 * node kind. Function and aggregate nodes keep their identity and have their children replaced in
 * place. Unary and binary nodes are rebuilt as new nodes from their visited children, and
 * constant, name and zero-operand nodes come back unchanged.
 */
using System;

namespace JALMEFEN.Common.Parser.Visitors
{
    [PXInternalUseOnly]
    public class DefaultNodeTransformVisitor : INodeVisitorExt<ExpressionNode>
    {
        /// <summary>
        /// The name match is ordinal and ignores case, so "substring" also matches "Substring".
        /// </summary>
        protected static bool NodeIs(FunctionNode node, string funcName)
        {
            return String.Equals(node.Name, funcName, StringComparison.OrdinalIgnoreCase);
        }

        public virtual ExpressionNode Visit(FunctionNode node)
        {
            if (node.Arguments == null)
            {
                return node;
            }
            for (int i = 0; i < node.Arguments.Count; i++)
            {
                // Null arguments stay null, and each result overwrites its own slot in the
                // existing node.
                node.Arguments[i] = node.Arguments[i]?.Accept(this);
            }
            return node;
        }

        public virtual ExpressionNode Visit(ConstantNode node)
        {
            return node;
        }

        public virtual ExpressionNode Visit(NameNode node)
        {
            return node;
        }

        public virtual ExpressionNode Visit(AggregateNode node)
        {
            if (node.Argument != null)
            {
                node.Argument = node.Argument.Accept(this);
            }
            return node;
        }

        public virtual ExpressionNode Visit(ZeroOpNode node)
        {
            return node;
        }

        public virtual ExpressionNode Visit(UnaryOpNode node)
        {
            return node.Right != null ? new UnaryOpNode(node.Op, node.Right.Accept(this)) : node;
        }

        public virtual ExpressionNode Visit(BinaryOpNode node)
        {
            // Only a node with neither child is returned as it is.
            return node.Left != null || node.Right != null ? new BinaryOpNode(node.Op, node.Left?.Accept(this), node.Right?.Accept(this)) : node;
        }

        public virtual ExpressionNode Visit(LikeNode node)
        {
            // The rebuilt node is a plain BinaryOpNode carrying the same Op and the visited
            // operands.
            return Visit((BinaryOpNode)node);
        }
    }
}
