/*
 * Attributes that choose how a batch is run. Each ExecuteBase subclass maps to one pipeline and
 * reads the shared IgnoreUPScripts flag, and getExecutionMethod packs the pipeline and that flag
 * into a BatchExecutionMethod. ExecuteMethod instead finds a public static method by reflection
 * from a reference such as "Ns.Type.Run" or "Ns.Type.Run, Assembly", optionally loaded from an
 * assembly file. When no method is found, it falls back to the Skip pipeline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace JALMEFEN.DbServices.Scripting.Attributes
{
	public abstract class ExecuteBase : BatchAttributeBase
    {
		public bool IgnoreUpScripts { get; private set; }

		public override void ReadParameters(List<KeyValuePair<string, string>> parameters)
		{
			// Only the first "IgnoreUPScripts" key counts, matched ignoring case. A positive
			// integer or "true" sets the flag, any other value clears it, and without the key the
			// flag stays false.
			var ignoreUpScripts = parameters
				.Where(kv => "IgnoreUPScripts".Equals(kv.Key, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();

			if (ignoreUpScripts.Key != null)
			{
				bool outcome; int iOutcome;
				IgnoreUpScripts = int.TryParse(ignoreUpScripts.Value, out iOutcome) && iOutcome > 0 || bool.TryParse(ignoreUpScripts.Value, out outcome) && outcome;
			}
			base.ReadParameters(parameters);
		}

		public virtual BatchExecutionMethod getExecutionMethod() => new BatchExecutionMethod
		{
			Pipeline = getExecutionPipeline(),
			IgnoreUpscripts = IgnoreUpScripts
		};

		protected abstract BatchExecutionPipeline getExecutionPipeline();
	}

	public class ExecuteNative : ExecuteBase
	{
		public override string[] Aliases => aliases;
		/// <summary>
		/// The first alias, "Native", is the name ToAttributeString writes back.
		/// </summary>
		private static readonly string[] aliases = new[] {"Native", "tsql"};

		protected override BatchExecutionPipeline getExecutionPipeline() => BatchExecutionPipeline.Native;
	}

	public class ExecuteOnInterpreter : ExecuteBase
	{
		public override string[] Aliases => aliases;

		private static readonly string[] aliases = new[] { "VmSql", "Virtual", "Interpret" };

		protected override BatchExecutionPipeline getExecutionPipeline() => BatchExecutionPipeline.VmSQL;
	}

	public class SmartExecuteSql : ExecuteBase
	{
		public override string[] Aliases => aliases;

		private static readonly string[] aliases = new[] { "SmartExecute", "Smart", "SmartExecuteSql" };

		protected override BatchExecutionPipeline getExecutionPipeline() => BatchExecutionPipeline.SmartSql;
	}

	public class AbortExecution : ExecuteBase
	{
		public override string[] Aliases => aliases;

		private static readonly string[] aliases = new[] { "Abort" };

		protected override BatchExecutionPipeline getExecutionPipeline() => BatchExecutionPipeline.Abort;
	}

	public class SkipExecution : ExecuteBase
	{
		public override string[] Aliases => aliases;

		private static readonly string[] aliases = new[] { "Skip" };

		protected override BatchExecutionPipeline getExecutionPipeline() => BatchExecutionPipeline.Skip;
	}

	public class ExecuteMethod : ExecuteBase
	{
		public override string[] Aliases => aliases;
		private static readonly string[] aliases = new[] { "Method", "Code" };
		private string _methodReference;
		private string _fileName;
		private bool _skipIfNotFound;

		public override void ReadParameters(List<KeyValuePair<string, string>> parameters)
		{
			base.ReadParameters(parameters);
			// Throws when there is neither a positional argument nor a "Method" key, so a
			// constructed ExecuteMethod always has a reference.
			if (!tryGetMainParameter(parameters, "Method", out _methodReference))
				throw new ArgumentException("No method reference in Method attribute");

			// FileName and SkipIfNotFound are matched with exact case, unlike Method and
			// IgnoreUPScripts.
			_fileName = parameters.FirstOrDefault(p => p.Key == "FileName").Value;
            var skipIfNotFoundValue = parameters.FirstOrDefault(p => p.Key == "SkipIfNotFound").Value;
            if (!string.IsNullOrEmpty(skipIfNotFoundValue))
            {
                bool outcome; int iOutcome;
                // Only the integer 1 or "true" sets the flag, so "2" leaves it false.
                if (int.TryParse(skipIfNotFoundValue, out iOutcome) && iOutcome == 1 || bool.TryParse(skipIfNotFoundValue, out outcome) && outcome)
                {
                    this._skipIfNotFound = true;
                }
            }
		}

		private System.Reflection.MethodInfo getMethodInfo()
		{
			if (String.IsNullOrWhiteSpace(_methodReference))
				return null;

			// Without a usable FileName the type is looked up by the assembly-qualified string
			// "type, assembly".
			Func<String, String, Type> loader = (an, tn) => System.Type.GetType(tn + ", " + an);

			if (!String.IsNullOrEmpty(_fileName))
			{
				var assemblyPath = _fileName;

				// A missing file is retried under ..\Files\bin, relative to the current directory.
				// If that is missing too, the default lookup above is kept.
				if (!System.IO.File.Exists(assemblyPath))
					assemblyPath = "..\\Files\\bin\\" + _fileName; // hack: weak binding, breaks quickly

				if (System.IO.File.Exists(assemblyPath))
				{
					try
					{
						var asm = System.Reflection.Assembly.LoadFrom(assemblyPath);
						// Once a file is loaded, the type is searched only in that assembly and
						// the parsed assembly name is ignored.
						loader = (an, tn) => asm.GetType(tn);
					}
					catch (Exception ex)
					{
						throw new ArgumentException("Cannot load the assembly: " + _fileName, "FileName", ex);
					}
				}
			}

			string assemblyName, typeName, methodName;
			// A ", " selects the explicit form. Otherwise the assembly name is taken from the
			// leading segments.
			if (_methodReference.Contains(", "))
				ParseAssemblyQualifiedMethodName(_methodReference, out assemblyName, out typeName, out methodName);
			else
				TryToDetermineTypeName(_methodReference, out assemblyName, out typeName, out methodName);

			var type = loader(assemblyName, typeName);
			// With SkipIfNotFound, a missing type yields null instead of an exception. A found
			// type with no public static method of that name also yields null.
			if (type == null && !this._skipIfNotFound)
				throw new ArgumentException(String.Format("Cannot find type {0} declared in {1}", typeName, assemblyName));

			return type?.GetMethod(methodName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
		}

		/// <summary>
		/// Example: "Ns.Tools.Run, Tools" gives assembly "Tools", type "Ns.Tools" and method "Run".
		/// Parts after a second ", " are ignored, and a reference without a period before the comma
		/// throws.
		/// </summary>
		private void ParseAssemblyQualifiedMethodName(string methodReference, out string assemblyName, out string typeName, out string methodName)
		{
			string[] parts = methodReference.Split(new string[] { ", " }, StringSplitOptions.None);
			string[] typeAndMethodParts = parts[0].Split('.');
			if (typeAndMethodParts.Length < 2)
			{
				throw new ArgumentException("Invalid method reference.");
			}
			assemblyName = parts[1];
			typeName = String.Join(".", typeAndMethodParts, 0, typeAndMethodParts.Length - 1);
			methodName = typeAndMethodParts.Last();
		}

		private void TryToDetermineTypeName(string methodReference, out string assemblyName, out string typeName, out string methodName)
		{
			string[] nameParts = methodReference.Split('.');
			// For "JALMEFEN.A.B.Run" the assembly is "JALMEFEN.A" and the type "JALMEFEN.A.B"; a
			// name with one segment throws here.
			assemblyName = "JALMEFEN".Equals(nameParts[0]) ? nameParts[0] + "." + nameParts[1] : nameParts[0];
			var sb = new StringBuilder();
			for (int i = 0; i < nameParts.Length - 1; i++)
			{
				if (i > 0) sb.Append('.');
				sb.Append(nameParts[i]);
			}
			methodName = nameParts.Last();
			typeName = sb.ToString();
		}


		/// <summary>
		/// Resolves the method again on every call. A null result turns the pipeline into Skip, so
		/// callers never get StaticMethod without a method.
		/// </summary>
		public override BatchExecutionMethod getExecutionMethod()
		{


			var executionMethod = new BatchExecutionMethod
			{
				Pipeline = BatchExecutionPipeline.StaticMethod,
				Method = getMethodInfo(),
				IgnoreUpscripts = IgnoreUpScripts
			};

			if (executionMethod.Method == null)
				executionMethod.Pipeline = BatchExecutionPipeline.Skip;

			return executionMethod;
		}

		protected override BatchExecutionPipeline getExecutionPipeline() => BatchExecutionPipeline.StaticMethod;

		/// <summary>
		/// Method is always written. FileName, SkipIfNotFound and IgnoreUPScripts are written only
		/// when set.
		/// </summary>
		protected override IEnumerable<KeyValuePair<string, object>> CollectKvPairs()
		{
			yield return new KeyValuePair<string, object>("Method", this._methodReference);
			if (!String.IsNullOrEmpty(this._fileName))
				yield return new KeyValuePair<string, object>("FileName", this._fileName);
			if (_skipIfNotFound)
				yield return new KeyValuePair<string, object>("SkipIfNotFound", this._skipIfNotFound);
			if (IgnoreUpScripts)
				yield return new KeyValuePair<string, object>("IgnoreUPScripts", IgnoreUpScripts);
		}
	}
}
