/*
 * Represents a call that is resolved and invoked by reflection each time it is evaluated. The
 * target is the ParserContext when there is no target node, and otherwise the value of the target
 * node. Public instance methods of the target's type are matched by name, ignoring case, and by
 * argument count. Matches are cached in static dictionaries shared by all instances. Context
 * methods receive a new FunctionContext before the arguments, and a final object[] parameter
 * collects trailing arguments.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Text;
using System.Reflection;

namespace JALMEFEN.Common.Parser
{
	/// <summary>
	/// Represent a call of a rowcontext 'Function'.
	/// </summary>
	public class FunctionNode : ExpressionNode
	{
		public FunctionNode(ExpressionNode node, string name, ParserContext context)
		{
			this.node = node;
			this.name = name;
			this.context = context;
		}

		public List<ExpressionNode> Arguments
		{
			get { return this.arguments; }
		}

		public override bool IsConstant
		{
			get
			{
				/* A function is a "constant" as long as all its arguments are 'IsConstant' */
				if (arguments != null)
				{
					for (int i = 0; i < arguments.Count; i++)
					{
						if (!arguments[i].IsConstant)
							return false;
					}
				}
				return true;
			}
		}

		public string Name
		{
			get { return name; }
		}

		public void AddArgument(ExpressionNode argument)
		{
			if (arguments == null)
			{
				arguments = new List<ExpressionNode>();
			}
			arguments.Add(argument);
		}

		#region Overrides

		public override void Bind(object dataSource)
		{
			base.Bind(dataSource);

			// Call target
			if (node != null)
				node.Bind(dataSource);

			// And arguments are the parameters
			if (arguments != null)
			{
				for (int i = 0; i < arguments.Count; i++)
				{
#pragma warning disable CS0618 // Type or member is obsolete
					// Each argument takes this node's LinkedItem before it is bound.
					arguments[i].LinkedItem = this.LinkedItem;
#pragma warning restore CS0618 // Type or member is obsolete
					arguments[i].Bind(dataSource);
				}
			}
		}

		public override object Eval(object row)
		{
			object target;
			int paramsIndex = -1;
			// Kept in a field so that ToString can show the resolved method name.
			methodInfo = GetMethodInfo(row, out target, out paramsIndex);
			if (methodInfo == null)
				throw ExpressionException.UndefinedFunction(this.name);

			List<object> args = new List<object>();
			List<object> varArgs = new List<object>();
			// paramsIndex counted the FunctionContext, so it drops by one to index the expression
			// arguments. For example, F(FunctionContext c, string a, object[] rest) called as F(x,
			// y, z) matches on 4, paramsIndex becomes 2 and then 1, x goes to a, and y and z form
			// rest.
			if (context == target)
			{
				functionContext = CreateFunctionContext();
				args.Add(functionContext);
				paramsIndex--;
			}
			if (arguments != null)
			{
				bool isFormat = Name == "Format";
				bool isIIf = Name == "IIf";
				bool isFalse = false;
				bool isTrue = false;
				for (int i = 0; i < arguments.Count; i++)
				{
					ExpressionNode argument = arguments[i];

					NameNode nameNode = argument as NameNode;
					if (nameNode != null)
					{
						// Name arguments are evaluated without formatting. For Format, a string
						// value gets its format applied after evaluation.
						nameNode.SuppressFormat = true;
						nameNode.ForceFetchFormat = isFormat;
					}

					// For IIf, a true condition skips the third argument and a false one skips the
					// second, and null is passed in place of the skipped argument.
					bool skipEval = (isFalse && i == 1) || (isTrue && i == 2);
					object val = skipEval ? null : argument.Eval(row);

					// Postfix any formatting for dotted fields
					if (isFormat && nameNode != null && val is string)
					{
						nameNode.SuppressFormat = false;
						val = nameNode.FormatVal(val);
					}

					// iif optimization
					if (isIIf)
					{
						// IsNullOperatorResult follows the last evaluated argument, so for
						// IIf(true, a, b) it comes from a.
						if (!skipEval)
							IsNullOperatorResult = argument.IsNullOperatorResult;
						if (i == 0 && val is bool)
						{
							var isTrueArg = (bool)val;
							if (isTrueArg)
								isTrue = true;
							else
								isFalse = true;
						}
					}

					// At least one argument always lands in varArgs, because matching required no
					// more parameters than arguments.
					if (paramsIndex >= 0 && i >= paramsIndex)
						varArgs.Add(val);
					else
						args.Add(val);
				}
				if (varArgs.Count > 0)
					args.Add(varArgs.ToArray());
			}

			object res;
			try
			{
				res = methodInfo.Invoke(target, args.ToArray());
			}
			catch (Exception ex)
			{
				// Reflection wraps exceptions thrown by the called method, so the inner one is
				// reported with this call's text.
				if (ex.InnerException != null)
					ex = ex.InnerException;
				throw ExpressionException.ErrorInFunc(this.ToString(), ex);
			}
			return res;
		}

		protected virtual FunctionContext CreateFunctionContext()
		{
			return new FunctionContext(PXCultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Convert the node to its text representation.
		/// </summary>
		public override string ToString()
		{
			// Until the first Eval resolves a method, the base text is used.
			if (methodInfo == null)
				return base.ToString();

			StringBuilder bld = new StringBuilder();
			bld.Append(methodInfo.Name);
			bld.Append("(");
			if (arguments != null)
			{
				for (int i = 0; i < arguments.Count; i++)
				{
					if (i > 0)
					{
						bld.Append(", ");
					}
					bld.Append(arguments[i].ToString());
				}
			}
			bld.Append(")");
			return bld.ToString();
		}

		protected override string ConvertToText(ConvertMethod method)
		{
			List<string> args = new List<string>();
			if (arguments != null)
			{
				for (int i = 0; i < arguments.Count; i++)
				{
					args.Add(arguments[i].ToText(method));
				}
			}
			return method(this, args.ToArray());
		}

		#endregion

		private MethodInfo GetMethodInfo(object row, out object target, out int paramsIndex)
		{
			paramsIndex = -1;
			target = context;
			// A null target gives no method, and Eval reports that as an undefined function.
			if (node != null)
			{
				target = node.Eval(row);
				if (target == null)
					return null;
			}
			int argCount = arguments != null ? arguments.Count : 0;
			if (context == target)
				argCount++;

			if (methodsByName == null)
				methodsByName = new ConcurrentDictionary<(Type, string, int), KeyValuePair<MethodInfo, int>>();
			(var reflType, var funcName, var paramCount) = (target.GetType(), name, argCount);
			KeyValuePair<MethodInfo, int> cached;
			// The cache key uses the name as written, so the same method reached with different
			// casing is cached separately.
			if (methodsByName.TryGetValue((reflType, funcName, paramCount), out cached))
			{
				paramsIndex = cached.Value;
				return cached.Key;
			}

			foreach (MethodInfo info in GetTypeMethods(target))
			{
				if (String.Compare(info.Name, name, StringComparison.OrdinalIgnoreCase) != 0)
					continue;
				ParameterInfo[] parameters;
				parameters = info.GetParameters();
				// A parameterless method matches only a call with no arguments, and it is returned
				// without being cached. Other methods match on equal counts, or on a final
				// object[] parameter with at least as many arguments as parameters. The first
				// match in GetMethods order wins.
				if (parameters.Length == 0 && argCount == 0)
				{
					return info;
				}
				else if (parameters.Length > 0 && parameters.Length <= argCount)
				{
					bool variableArgs = parameters[parameters.Length - 1].ParameterType == typeof(object[]);
					if (parameters.Length == argCount || variableArgs)
					{
						if (variableArgs)
							paramsIndex = parameters.Length - 1;
						methodsByName[(reflType, funcName, paramCount)] = new KeyValuePair<MethodInfo, int>(info, paramsIndex);
						return info;
					}
				}
			}
			return null;
		}

		static MethodInfo[] GetTypeMethods(object target)
		{
			if (methodsByType == null)
				methodsByType = new ConcurrentDictionary<Type, MethodInfo[]>();
			var type = target.GetType();
			// Each type's public instance methods are looked up once and then reused.
			if (!methodsByType.ContainsKey(type))
			{
				var methods = type.GetMethods(BindingFlags.Instance | BindingFlags.Public);
				methodsByType[type] = methods;
			}
			return methodsByType[type];
		}

		public override T Accept<T>(INodeVisitor<T> visitor)
		{
			return visitor.Visit(this);
		}

		// target of the call
		private ExpressionNode node = null;
		private List<ExpressionNode> arguments = null;
		private ParserContext context = null;
		private string name;

		private MethodInfo methodInfo;

		private static ConcurrentDictionary<Type, MethodInfo[]> methodsByType;
		private static ConcurrentDictionary<(Type, string, int), KeyValuePair<MethodInfo, int>> methodsByName;

		protected FunctionContext functionContext;
	}
}
