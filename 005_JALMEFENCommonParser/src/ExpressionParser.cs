/*
 * Builds an expression tree from text in the operator-precedence style with two stacks. Comments
 * are stripped first, and the lexer is given this parser as its ILexerClient. Parse pushes operand
 * nodes onto nodeStack and pending operators onto opStack. A binary operator, comma, right
 * parenthesis or end of input calls BuildExpression, which pops each pending operator whose
 * priority is at least the given one and combines the popped nodes into unary, binary, like or
 * zero-operand nodes. A parenthesis after a name starts a function or aggregate call, and one
 * after IN starts an argument list. Subclasses supply the context, name nodes, name validation and
 * aggregate detection.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace JALMEFEN.Common.Parser
{
	/// <summary>
	/// Provides base implementation for constructing the expression tree from text.
	/// </summary>
	public abstract class ExpressionParser: ILexerClient
	{
		/// <summary>
		/// When true, Parse passes each name node made from a bare name token to ValidateName.
		/// Names reached through a dot are created without that check.
		/// </summary>
		public bool ValidateNames
		{
			get { return validateNames; }
			set { validateNames = value; }
		}

		/// <summary>
		/// Created by CreateContext on first read and reused after that, so every FunctionNode this
		/// parser builds gets the same context instance.
		/// </summary>
		public virtual JALMEFEN.Common.Parser.ParserContext Context
		{
			get
			{
				if (context == null)
					context = CreateContext();
				return context;
			}
		}

		protected abstract ParserContext CreateContext();
		protected abstract NameNode CreateNameNode(ExpressionNode node, string tokenString);
		protected abstract void ValidateName(NameNode node, string tokenString);
		protected abstract bool IsAggregate(string nodeName);
		/// <summary>
		/// Constructs an expression tree instance.
		/// </summary>
		/// <param name="text"></param>
		protected ExpressionParser(string text)
		{
			// Both stacks start with room for 100 entries and grow past that when needed.
			nodeStack = new Stack<ExpressionNode>(NODESTACKSIZE);
			opStack = new Stack<OperatorInfo>(OPSTACKSIZE);
			// Comments are removed before lexing, so the lexer never sees them, and the positions
			// it reports refer to the stripped text.
			lexer = new Lexer(this, StripComments(text));
		}

		/// <summary>
		/// Lets the lexer read whether the last item parsed was an operand.
		/// </summary>
		OperandType ILexerClient.PrevOperand
		{
			get
			{
				return prevOperand;
			}
		}

		protected virtual FunctionNode CreateFunctionNode(ExpressionNode node, string name)
		{
			return new FunctionNode(node, name, Context);
		}

		/// <summary>
		/// The base version yields null. Parse pushes whatever this returns as the call node when
		/// IsAggregate reports a name as an aggregate.
		/// </summary>
		protected virtual AggregateNode CreateAggregateNode(string name, string dataField)
		{
			return null;
		}

		/// <summary>
		/// Builds a static description for ParserException.Context. For a type Foo, object grid and
		/// property P it gives Foo 'grid' property 'P', and it leaves out the property part when
		/// propertyName is null or empty.
		/// </summary>
		public static void SetContext(Type objectType, string objectName, string propertyName)
		{
			StringBuilder sb = new StringBuilder(objectType.Name);
			sb.Append(" '").Append(objectName).Append("'");
			if (!string.IsNullOrEmpty(propertyName))
			{
				sb.Append(" property '").Append(propertyName).Append("'");
			}
			ParserException.Context = sb.ToString();
		}

		/// <summary>
		/// Stripes comments from expression to perform fields validation.
		/// </summary>
		/// <param name="code"></param>
		/// <returns></returns>
		private static string StripComments(string code)
		{
			// fast check
			if (string.IsNullOrEmpty(code) || !code.Contains("/"))
				return code;
			// The text is returned unchanged unless it holds both block comment markers or a line
			// comment marker.
			if (!(code.Contains("/*") && code.Contains("*/")) && !code.Contains("//"))
				return code;

			StringBuilder result = new StringBuilder();
			// Counts the run of consecutive backslashes inside a quoted literal. An odd count
			// means the next quote is escaped.
			int backslashCount;
			// Holds the last character copied outside literals, so a slash already appended can be
			// recognized as the start of a comment.
			char? previous = null;
			int j = 0;
			while (j < code.Length)
			{
				if (previous == '/' && code[j] == '*')
				{
					result.Remove(result.Length - 1, 1);
					j++;
					previous = null;
					while (j < code.Length && (previous != '*' || code[j] != '/'))
					{
						previous = code[j];
						j++;
					}
					j++;
					previous = null;
				}
				else if (previous == '/' && code[j] == '/')
				{
					// Line comment: the slash is removed and characters are skipped up to the
					// newline. The newline itself is kept by the next pass of the loop.
					result.Remove(result.Length - 1, 1);
					j++;
					previous = null;
					for (; j < code.Length && code[j] != '\n'; j++) ;
				}
				else if (code[j] == '\'')
				{
					// A single-quoted literal is copied verbatim, so slashes inside it never start
					// a comment. A quote preceded by an odd number of backslashes does not end it.
					result.Append(code[j]);
					j++;
					backslashCount = 0;
					while (j < code.Length && (code[j] != '\'' || backslashCount % 2 == 1))
					{
						if (code[j] == '\\')
							backslashCount++;
						else
							backslashCount = 0;
						result.Append(code[j]);
						j++;
					}
					// The closing quote is copied only when the literal ends before the text does.
					if (j < code.Length)
						result.Append(code[j]);
					j++;
				}
				else if (code[j] == '\"')
				{
					// Double-quoted literals are handled the same way as single-quoted ones.
					result.Append(code[j]);
					j++;
					backslashCount = 0;
					while (j < code.Length && (code[j] != '"' || backslashCount % 2 == 1))
					{
						if (code[j] == '\\')
							backslashCount++;
						else
							backslashCount = 0;
						result.Append(code[j]);
						j++;
					}
					if (j < code.Length)
						result.Append(code[j]);
					j++;
				}
				else
				{
					previous = code[j];
					result.Append(code[j]);
					j++;
				}
			}

			return result.ToString();
		}

		/// <summary>
		/// Reads the argument of an aggregate-function and returns an aggregate-node
		/// when the argument is '*'.
		/// </summary>
		/// <param name="aggregate">Name of aggregate-function.</param>
		/// <returns>New aggregate-node or null.</returns>
		private ExpressionNode ParseAggregateArgument(string aggregate)
		{
			// Reads the first token inside the parentheses. If it is not *, that token stays
			// current in the lexer and null is returned, and Parse then handles that token without
			// reading again.
			lexer.Read();
			// Pure SQL Count(*) expression
			if (lexer.TokenString == "*")
			{
				// After *, only a right parenthesis may follow, so the Count(*) call is complete
				// here.
				lexer.Read(Token.RightParen);
				return CreateAggregateNode(aggregate, "*");
			}
			return null;
		}

		/// <summary>
		/// Construct a scalar-value node by type.
		/// </summary>
		private ExpressionNode CreateScalarNode(Token token, string str)
		{
			switch (token)
			{
				case Token.Name:
					// A bare name has no target node. Dotted names get one in the Dot case of
					// Parse.
					return CreateNameNode(null, str);
				case Token.Numeric:
					return new ConstantNode(ValueType.Numeric, str);
				case Token.Decimal:
					return new ConstantNode(ValueType.Decimal, str);
				case Token.Float:
					return new ConstantNode(ValueType.Float, str);
				case Token.NumericHex:
					// The first two characters are dropped before the rest is stored as a Numeric
					// constant.
					return new ConstantNode(ValueType.Numeric, str.Substring(2));
				case Token.StringConst:
					str = str.Substring(1, str.Length - 2); // strip quote chars
					return new ConstantNode(ValueType.String, str);
				case Token.Date:
					str = str.Substring(1, str.Length - 2); // strip quote chars
					return new ConstantNode(ValueType.Date, str);
				default:
					throw new ArgumentException("Unexpected token: " + Lexer.TokenToString(token));
			}
		}

		/// <summary>
		/// Build part of expression for pending operations.
		/// </summary>
		/// <param name="priority">Priority of current pending operation.</param>
		private void BuildExpression(int priority)
		{
			ExpressionNode left = null;
			ExpressionNode right = null;

			// Operators are popped from the top while their priority is at least the given one.
			// The first entry with a lower priority stops the loop and stays on the stack, so an
			// operator pushed later with a higher priority is combined before the ones beneath it.
			OperatorInfo op = opStack.Peek();
			while (op.Operator.Priority >= priority)
			{
				opStack.Pop(); // we actually know what it is, since we top it

				switch (op.Type)
				{
					case NodeType.Unop:
						// The operand was pushed after the unary operator, so it is on top.
						right = nodeStack.Pop();
						if (!Operator.IsUnary(op.Operator))
						{
							throw ParserException.UnsupportedOperator(op.Operator.ToString());
						}
						nodeStack.Push(new UnaryOpNode(op.Operator, right));
						break;
					case NodeType.UnopSpec:
					case NodeType.BinopSpec:
						return;
					case NodeType.Binop:
						// The right operand comes off first because it was pushed last.
						right = nodeStack.Pop();
						left = nodeStack.Pop();
						if (Operator.IsBinary(op.Operator))
						{
							nodeStack.Push(new BinaryOpNode(op.Operator, left, right));
						}
						else if (Operator.Like == op.Operator)
						{
							// Like reaches this branch only when IsBinary rejects it, and it
							// becomes a LikeNode.
							nodeStack.Push(new LikeNode(op.Operator, left, right));
						}
						else
						{
							throw ParserException.UnsupportedOperator(op.Operator.ToString());
						}
						break;
					case NodeType.Zop:
						// A zero-operand operator is pushed without a node, and its node is
						// created only now, when the entry is reduced.
						nodeStack.Push(new ZeroOpNode(op.Operator));
						break;
				}
				op = opStack.Peek();
			}
		}


		/// <summary>
		/// Starts the parsing of expression string.
		/// </summary>
		protected virtual void StartParse()
		{
			// The Noop entry is a sentinel at the bottom of opStack. A count of 1 means no
			// operator or parenthesis is pending, and the right-parenthesis and end-of-input
			// checks rely on that.
			opStack.Push(new OperatorInfo(NodeType.Noop, Operator.Noop));
			lexer.StartRead();
		}

		/// <summary>
		/// Invokes lexer. Builds nodes tree.
		/// </summary>
		protected ExpressionNode Parse()
		{
			Token token;
			OperatorInfo info;
			FunctionNode fun;
			int parenCount = 0; // number of open parenthesis
			// Set when a token was already read but not yet handled, so the next iteration takes
			// lexer.Token instead of reading a new one.
			var pass = false;

			StartParse();

			// invoke lexer
			do
			{
				if (pass)
				{
					token = lexer.Token;
					pass = false;
				}
				else
				{
					token = lexer.Read();
				}
				// operands
				switch (token)
				{
					case Token.Name:
					case Token.Numeric:
					case Token.Decimal:
					case Token.Float:
					case Token.NumericHex:
					case Token.StringConst:
					case Token.Date:
						// Two operands in a row, as in a b, mean an operator is missing.
						if (prevOperand != OperandType.None)
							throw ParserException.MissingOperator(lexer.TokenString);
						// A value right after IN must be a parenthesized list. Finding IN on top
						// here means no parenthesis came.
						if (opStack.Count > 0 && opStack.Peek().Operator == Operator.In)
						{
							throw ExpressionException.InWithoutParentheses();
						}
						prevOperand = OperandType.Scalar;
						ExpressionNode node = CreateScalarNode(token, lexer.TokenString);
						if (this.validateNames && node is NameNode)
						{
							ValidateName((NameNode)node, lexer.TokenString);
						}
						nodeStack.Push(node);
						break;

					case Token.ListSeparator:
						// A comma ends one call argument. Pending operators of priority 3 or more
						// are reduced, the top of opStack must be a call, and the argument is
						// appended to the call node beneath it.
						if (prevOperand == OperandType.None)
							throw ParserException.MissingOperandBefore(",");
						BuildExpression(3);
						if (opStack.Peek().Type != NodeType.Call)
							throw ParserException.SystaxError();
						ExpressionNode argNode = nodeStack.Pop();
						node = nodeStack.Pop();
						// An aggregate call that reaches a comma is replaced by a plain
						// FunctionNode of the same name. That node receives this first argument
						// and any later ones.
						if (node is AggregateNode)
							fun = new FunctionNode(null, ((AggregateNode)node).Name, Context);
						else
							fun = (FunctionNode)node;
						fun.AddArgument(argNode);
						nodeStack.Push(fun);
						prevOperand = OperandType.None;
						break;

					case Token.LeftParen:
						parenCount++;
						// A parenthesis right after an operand starts a call. Pending operators of
						// priority 22 or more are reduced first, and the callee must then be a
						// name node on top of the stack.
						if (prevOperand != OperandType.None)
						{
							BuildExpression(22);
							prevOperand = OperandType.None;
							if (!(nodeStack.Peek() is NameNode))
							{
								throw ParserException.SystaxError();
							}
							NameNode nameNode = (NameNode)nodeStack.Pop();
							if (IsAggregate(nameNode.Name))
							{
								// For an aggregate, Count(*) gives a finished operand. Otherwise
								// an aggregate call node is pushed, and pass replays the token
								// that ParseAggregateArgument already read.
								node = ParseAggregateArgument(nameNode.Name);
								if (node != null)
								{
									nodeStack.Push(node);
									prevOperand = OperandType.Expr;
								}
								else
								{
									nodeStack.Push(CreateAggregateNode(nameNode.Name, null));
									opStack.Push(new OperatorInfo(NodeType.Call, Operator.Proc));
									pass = true;
								}
							}
							else
							{
								// The name's target node, set for dotted names such as a.b(x),
								// becomes the call target.
								nodeStack.Push(CreateFunctionNode(nameNode.Node, nameNode.Name));
								opStack.Push(new OperatorInfo(NodeType.Call, Operator.Proc));
							}
						}
						else if (opStack.Peek().Type == NodeType.Binop && opStack.Peek().Operator == Operator.In)
						{
							// IN followed by a parenthesis builds an In function call whose
							// arguments are the list items. The IN operator stays on opStack below
							// it and later combines the left operand with that call.
							nodeStack.Push(new FunctionNode(null, "In", Context));
							opStack.Push(new OperatorInfo(NodeType.Call, Operator.Proc));
						}
						else
						{
							// Otherwise it is a grouping parenthesis.
							opStack.Push(new OperatorInfo(NodeType.Paren, Operator.Proc));
						}
						break;

					case Token.RightParen:
						if (prevOperand != OperandType.None)
							BuildExpression(3);

						// If only the sentinel is left, there is no open parenthesis to close.
						if (opStack.Count <= 1)
							throw ParserException.TooManyRightParen();

						info = opStack.Pop();
						// Empty grouping parentheses are an error. An empty call such as f() is
						// allowed and gets no arguments.
						if (prevOperand == OperandType.None && info.Type != NodeType.Call)
						{
							throw ParserException.MissingOperandAfter(info.Operator.ToString());
						}
						if (info.Type != NodeType.Call)
						{
							// removing an extra nesting level
							node = nodeStack.Pop();	// it's on the stack
							// The grouped expression is wrapped in a Noop unary node, so the
							// parentheses remain part of the tree.
							node = new UnaryOpNode(Operator.Noop, node);
							nodeStack.Push(node);
							parenCount--;
							prevOperand = OperandType.Expr;
						}
						else
						{
							if (prevOperand != OperandType.None)
							{
								ExpressionNode arg = nodeStack.Pop();
								ExpressionNode callNode = nodeStack.Pop();
								// The last argument is attached only here, because commas attach
								// the earlier ones. An aggregate call takes it as its single
								// Argument.
								if (callNode is FunctionNode)
								{
									((FunctionNode)callNode).AddArgument(arg);
								}
								else if (callNode is AggregateNode)
								{
									((AggregateNode)callNode).Argument = arg;
								}
								nodeStack.Push(callNode);
							}
							parenCount--;
							prevOperand = OperandType.Expr;
						}
						break;

					case Token.ZeroOp:
						if (prevOperand != OperandType.None)
							throw ParserException.MissingOperator(lexer.TokenString);
						// The node is made when BuildExpression reduces this entry. Until then the
						// entry counts as an operand.
						opStack.Push(new OperatorInfo(NodeType.Zop, lexer.Operator));
						prevOperand = OperandType.Expr;
						break;

					case Token.UnaryOp:
						// Unary operators are pushed without an operand check and are reduced
						// after the operand that follows them.
						opStack.Push(new OperatorInfo(NodeType.Unop, lexer.Operator));
						break;

					case Token.BinaryOp:
						// With no operand before it, + or - is read as a sign, as in -a or a * -b.
						// Any other binary operator here is missing its left operand.
						if (prevOperand == OperandType.None)
						{
							Operator unop = lexer.Operator;
							if (Equals(unop, Operator.Plus))
								opStack.Push(new OperatorInfo(NodeType.Unop, Operator.UnaryPlus));
							else if (Equals(unop, Operator.Minus))
								opStack.Push(new OperatorInfo(NodeType.Unop, Operator.Negative));
							else
								throw ParserException.MissingOperandBefore(unop.ToString());
						}
						else
						{
							// analyze op stack. Build expression
							prevOperand = OperandType.None;
							// Operators of equal or higher priority are reduced before this one is
							// pushed, so a - b - c builds (a - b) - c.
							BuildExpression(lexer.Operator.Priority);
							opStack.Push(new OperatorInfo(NodeType.Binop, lexer.Operator));
						}
						break;

					case Token.Dot:
						// The member name after the dot becomes a name node whose target is the
						// node on top of the stack, so a.b.c nests from left to right.
						node = nodeStack.Peek();
						if ((!(node is NameNode || node is FunctionNode))
							&& !(node is ConstantNode))
						{
							throw ParserException.UnknownToken(lexer.TokenString, lexer.StartPos);
						}
						if ((token = lexer.Read()) != Token.Name)
						{
							throw ParserException.UnknownToken(lexer.TokenString, lexer.StartPos);
						}
						ExpressionNode targetNode = nodeStack.Pop();
						nodeStack.Push(CreateNameNode(targetNode, lexer.TokenString));
						break;

					case Token.EOF:
						// At the end everything is reduced, and only the sentinel may remain on
						// opStack. Anything more means a parenthesis was left open.
						if (prevOperand != OperandType.None)
						{
							BuildExpression(3);
							if (opStack.Count != 1)
							{
								throw ParserException.MissingRightParen();
							}
						}
						else if (nodeStack.Count > 0)
						{
							// No operand at the end while nodes exist means the input ended with
							// an operator.
							throw ParserException.MissingOperandAfter(opStack.Peek().Operator.ToString());
						}
						break;

					default:
						throw ParserException.UnknownToken(lexer.TokenString, lexer.StartPos);
				}
			} while (Token.EOF != token);
			// The finished tree is the node on top of the stack.
			return nodeStack.Peek();
		}

		private Lexer lexer;
		private JALMEFEN.Common.Parser.ParserContext context = null;
		/// <summary>
		/// Parse uses this to tell signs from binary operators, to spot missing operators and
		/// operands, and to tell calls from grouping parentheses.
		/// </summary>
		private OperandType prevOperand = OperandType.None;
		private Stack<ExpressionNode> nodeStack;
		private Stack<OperatorInfo> opStack;

		private enum NodeType
		{
			Noop = 0,
			Unop = 1,
			UnopSpec = 2,
			Binop = 3,
			BinopSpec = 4,
			Zop = 5,
			Call = 6,
			Const = 7,
			Name = 8,
			Paren = 9,
			Conv = 10
		}

		/// <summary>
		/// One opStack entry, pairing how the operator is reduced with the operator itself.
		/// </summary>
		private sealed class OperatorInfo
		{
			public readonly NodeType Type;
			public readonly Operator Operator;

			public OperatorInfo(NodeType type, Operator op)
			{
				Type = type;
				Operator = op;
			}
		}

		private const int NODESTACKSIZE = 100;
		private const int OPSTACKSIZE = 100;
		private bool validateNames;
	}
}
