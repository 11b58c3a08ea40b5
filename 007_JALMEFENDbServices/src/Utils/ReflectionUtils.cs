/*
 * Lazily finds concrete classes that implement or derive from a given type among the exported
 * types of the assemblies loaded in the current domain. Assemblies in the global assembly cache,
 * reflection-only and dynamic ones, and runtime assemblies are skipped. Assemblies whose exported
 * types cannot be read are passed over.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

namespace JALMEFEN.DbServices.Utils
{
    public static class ReflectionUtils
    {
        /// <summary>
        /// Only public exported types are seen, and only non-abstract classes, so interfaces,
        /// abstract bases and structs are left out. The result depends on which assemblies are
        /// loaded when it is enumerated.
        /// </summary>
        public static IEnumerable<Type> EnumarateImplementationsAcrossAllLoadedAssemblies(this Type tInterface)
        {
			foreach (var a in AppDomain.CurrentDomain.GetAssemblies().Where(a => IsSuitableTypeExportAssembly(a)))
			{
				Type[] types;
				try
				{
					types = a.GetExportedTypes();
				}
				catch (System.Exception)
				{
					// mostly ASP.Net Cache assemblies and App_Web_****
					continue;
				}
				foreach (var t in types.Where(t => tInterface.IsAssignableFrom(t)))
				{
					if (t.IsClass && !t.IsAbstract)
					{
						yield return t;
					}
				}
			}
		}

        public static bool IsSuitableTypeExportAssembly(Assembly a, bool ignoreCustomizationTypes = false)
        {
            if (a.GlobalAssemblyCache || a.ReflectionOnly || a.IsDynamic)
                return false;

            if (a is AssemblyBuilder)
                return false;

            // With ignoreCustomizationTypes, assemblies whose full name starts with App_SubCode_
            // are also skipped. The enumerator above calls this with the default false.
            if (ignoreCustomizationTypes && a.FullName.StartsWith("App_SubCode_"))
                return false;

            if (IsRuntimeAssembly(a))
                return false;

            return true;
        }

        public static bool IsRuntimeAssembly(Assembly a)
        {
            try
            {
                // Matches non-dynamic assemblies with no file location whose manifest module is
                // named '<Unknown>'. Any exception while reading these properties counts as not a
                // runtime assembly.
                return !a.IsDynamic && string.IsNullOrEmpty(a.Location) && a.ManifestModule.Name == "<Unknown>";
            }
            catch { }
            return false;
        }
    }
}
