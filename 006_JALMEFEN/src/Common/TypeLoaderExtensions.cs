using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace JALMEFEN.Common
{
    public static class TypeLoaderExtensions
    {
        /// <summary>
        /// Returns all the types defined in the given <paramref name="assembly"/>.
        /// <para>If the loading fails for some of these, this method will still return those that are already loaded.</para>
        /// </summary>
        /// <param name="assembly">The <see cref="Assembly"/>.</param>
        /// <returns>An enumerable collection of <see cref="Type"/> instances.</returns>
        public static IEnumerable<Type> GetLoadableTypes(this Assembly assembly)
        {
            if (assembly == null)
            {
                throw new ArgumentNullException("assembly");
            }

            // Results are cached for each assembly for the life of the process. Later calls return
            // the same array, and a partial list from a failed load is kept as it was.
            return AssemblyScanTypes.GetOrAdd(assembly, (a) =>
            {
                IEnumerable<Type> types = null;

                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    // ReflectionTypeLoadException.Types holds null wherever a type failed to load,
                    // so only the non-null entries are kept.
                    types = e.Types.Where(t => t != null);
                }
                
                // Materialized so the cached result is a fixed array and the filter is not run
                // again on every enumeration.
                return types.ToArray();
            });
        }

        /// <summary>
        /// Concurrent because several threads may scan at once. GetOrAdd may run the factory more
        /// than once for the same assembly, but only one result is stored.
        /// </summary>
        private static ConcurrentDictionary<Assembly, IEnumerable<Type>> AssemblyScanTypes = new ConcurrentDictionary<Assembly, IEnumerable<Type>>();

    }
}
