/*
 * Finds the assembly that carries the PXOEMVersionAttribute and reports that assembly's file
 * version together with the attribute's boolean argument. The bin-folder scan inspects each
 * candidate DLL through a MetadataLoadContext, so the files are read for their metadata without
 * being loaded for execution. A nested resolver supplies their dependencies from the same folder.
 * Other helpers search the assemblies already loaded in the current domain, or read the boolean
 * from one given assembly.
 */
using System;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Linq;
using Serilog;

namespace JALMEFEN.BulkInsert.Tools
{
    [Obsolete("Will be replaced by the new PX.Version project in 2023R2")]
    public static class VersionHelper
    {
	    private static string _pxDataDllName = "PX.Data.dll";
	    private static string _pxOEMVersionAttributeName = "PXOEMVersionAttribute";
	    private static string _pxOEMVersionAttributeFullName = $"PX.Data.{_pxOEMVersionAttributeName}";

		public static string GetAssemblyWithPXOEMVersionAttribute(string binDirectory, out bool? isOem)
	    {
			// isOem stays null unless a matching attribute is found.
			isOem = null;

			if (!Directory.Exists(binDirectory))
				throw new DirectoryNotFoundException(binDirectory);

			var pxDataPath = Path.Combine(binDirectory, _pxDataDllName);

			if (!File.Exists(pxDataPath))
				throw new FileNotFoundException("Assembly not found", pxDataPath);

			// This will be cleared when out of using
			using var metadataLoadContext = new System.Reflection.MetadataLoadContext(new AssemblyResolver(binDirectory), typeof(object).Assembly.GetName().Name);

			// File names starting with System or Microsoft are skipped, and the comparison is
			// case-sensitive.
			var dllFiles = Directory.GetFiles(binDirectory, "*.dll").Where(c => !Path.GetFileName(c).StartsWith("System") && !Path.GetFileName(c).StartsWith("Microsoft"));
			foreach (var dllFile in dllFiles)
			{
				if (!IsAssembly(dllFile))
				{
					Log.Warning("Loading dll skipped. {dll} is not a managed dll.", dllFile);
					continue;
				}
				try
				{
					var assembly = metadataLoadContext.LoadFromAssemblyPath(dllFile);
					var customAttributes = assembly.GetCustomAttributesData();
					// Matching uses Contains on the full type name, so any attribute type whose
					// name includes that text also matches.
					var pxOEMVersionAttribute = customAttributes.FirstOrDefault(a => a.AttributeType.FullName.Contains(_pxOEMVersionAttributeFullName));

					if (pxOEMVersionAttribute != null)
					{
						var boolConstructorArgument = pxOEMVersionAttribute.ConstructorArguments.FirstOrDefault(a => a.ArgumentType.FullName == typeof(bool).FullName);
						// The first bool constructor argument becomes the OEM flag, and the scan
						// stops at the first matching DLL in directory enumeration order.
						isOem = (bool)boolConstructorArgument.Value;
						return VersionHelper.GetOEMVersionFromAssembly(assembly);
					}
				}
				catch (Exception e)
				{
					// A load failure in one DLL is logged, and the scan moves on to the next.
					var fileName = Path.GetFileName(dllFile);
					Log.Warning("[OEM] Error while loading the " + fileName + ". Message: " + e.Message);
				}
			}

			return null;
		}

	    private static bool IsAssembly(string path)
	    {
		    try
		    {
			    // GetAssemblyName reads only the file header; native DLLs raise
			    // BadImageFormatException, which maps to false.
			    AssemblyName.GetAssemblyName(path);
			    return true;
		    }
		    catch (BadImageFormatException)
		    {
			    return false;
		    }
	    }

		private class AssemblyResolver : MetadataAssemblyResolver
		{
			private readonly string _coreLibName;
			private readonly string _binDirectory;

			public AssemblyResolver(string binDirectory)
			{
				_binDirectory = binDirectory;
				_coreLibName = typeof(object).Assembly.GetName().Name;
			}

			public override System.Reflection.Assembly Resolve
				(
					System.Reflection.MetadataLoadContext context,
					System.Reflection.AssemblyName assemblyName)
			{
				try
				{
					// The core library is always taken from the running runtime rather than from
					// the bin folder.
					if (assemblyName.Name == _coreLibName)
						return context.LoadFromAssemblyPath(typeof(object).Assembly.Location);
					else
					{
						var typicalDllPath = _binDirectory + @"\" + assemblyName.Name + ".dll";
						if (File.Exists(typicalDllPath))
						{
							return context.LoadFromAssemblyPath(typicalDllPath);
						}

						return context.LoadFromAssemblyPath(Path.Combine(_binDirectory, assemblyName.Name + ".dll"));
					}
				}
				catch
				{
					// Any failure while loading is turned into null rather than thrown.
					return null;
				}
			}
		}

		public static Assembly GetAssemblyWithPXOEMVersionAttributeFromCurrentDomain()
		{
			foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
			{
				try
				{
					// Attributes are matched by their text form, and assemblies whose attributes
					// cannot be read are skipped silently.
					var attr = assembly.GetCustomAttributesData().FirstOrDefault(a => a.ToString().Contains(_pxOEMVersionAttributeFullName));

					if (attr != null)
						return assembly;
				}
				catch
				{ }
			}

			return null;

		}

		public static string GetOEMVersionFromAssembly(Assembly assembly)
	    {
	        // Returns the Win32 file version resource of the file at Location, not the assembly
	        // version.
	        return FileVersionInfo.GetVersionInfo(assembly.Location).FileVersion;
		}

		[Obsolete("Please, use the GetAssemblyWithPXOEMVersionAttribute(binFolder, out display) call instead.")]
	    public static bool? GetDisplayBothVersionsPropertyFromAssembly(Assembly assembly)
		{
			var attr = assembly.GetCustomAttributesData()
				.Where(a => a.ToString().Contains(_pxOEMVersionAttributeFullName))
				.FirstOrDefault();

			if (attr == null)
				return null;

			var boolConstructorArgument = attr.ConstructorArguments.FirstOrDefault(a => a.ArgumentType == typeof(bool));
			return (bool)boolConstructorArgument.Value;
		}
    }
}
