using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using JALMEFEN.Common;
using JALMEFEN.Data;

namespace JALMEFEN.Common
{
	/// <summary>The type array helper class.</summary>
	public abstract partial class TypeArray
	{
		/// <summary>
		/// Caches the extracted element types per array type, shared across threads.
		/// </summary>
		private static readonly ConcurrentDictionary<Type, Type[]> ArrayToElements = new ConcurrentDictionary<Type, Type[]>();

		/// <summary>
		/// Checks whether the argument is a valid TypeArrayOf. And returns Type[] built from the passed type object.
		/// If type object is valid TypeArrayOf, array of its elements' types will be returned 
		/// as a result, otherwise an exception is thrown.
		/// </summary>
		/// <exception cref="T:System.ArgumentNullException">Thrown when the <paramref name="type" /> or <paramref name="argName" /> is null.</exception>
		/// <exception cref="T:System.ArgumentException">Thrown when type argument is invalid TypeArrayOf.</exception>
		/// <remarks>TBase type parameter should be passed only to ensure the correct type.</remarks>
		/// <param name="type">The TypeArray type.</param>
		/// <param name="argName">The name of the parameter.</param>
		/// <returns />
		public static Type[] CheckAndExtract<TBase>(Type type, string? argName = null)
		{
			var nullCheckedType = type == null
				? throw new ArgumentNullException(argName ?? nameof(type))
				: type;
			// Validation runs before the cache lookup, so a type that fails it never gets a cache
			// entry.
			if (!IsTypeArrayOf<TBase>(nullCheckedType))
				throw new ArgumentException($"Argument should be a TypeArrayOf<{typeof(TBase).Name}> descendant", argName ?? nameof(type));

			// GetOrAdd may run Extract more than once for the same type under contention, but only
			// one result is stored and returned.
			return ArrayToElements.GetOrAdd(nullCheckedType, Extract<TBase>);
		}

		private static Type[] Extract<TBase>(Type type)
		{
			// This should be checked before main logic, since this interface inherits ITypeArrayOf
			if (typeof(IArrayConcat<TBase>).IsAssignableFrom(type))
				return PerformConcat<TBase>(type).ToArray();
			Type genType = type.IsInterface && typeof(ITypeArrayOf<TBase>).IsAssignableFrom(type)
				? type
				: type
					.GetInterfaces()
					.FirstOrDefault(
						i => i.IsGenericType
						     && i.GetGenericTypeDefinition() != typeof(ITypeArrayOf<>)
						     && typeof(ITypeArrayOf<TBase>).IsAssignableFrom(i))
					;
			// The first generic argument is the base type, so Skip(1) drops it: arguments <TBase,
			// A, B> give [A, B]. If no matching interface is found, the result is an empty array.
			return genType
				?.GetGenericArguments().Skip(1).ToArray()
				?? new Type[0];
		}


		private static IEnumerable<Type> PerformConcat<TBase>(Type type)
		{
			// IArrayConcat<TBase> itself is excluded, since the code below needs a type with the
			// two array arguments at indexes 1 and 2.
			Type concatenated = type.IsInterface && type != typeof(IArrayConcat<TBase>) && typeof(IArrayConcat<TBase>).IsAssignableFrom(type)
				? type
				: type
					.GetInterfaces()
					.FirstOrDefault(
						i => i.IsGenericType
						     && i.GetGenericTypeDefinition() != typeof(IArrayConcat<>)
						     && typeof(ITypeArrayOf<TBase>).IsAssignableFrom(i)
						     && typeof(IArrayConcat<TBase>).IsAssignableFrom(i))
				;
			if (concatenated != null)
			{
				// Arguments 1 and 2 are the left and right arrays; argument 0 is skipped, as in
				// Extract.
				Type[] arrays = concatenated.GetGenericArguments();
				// Recursing through Extract flattens nested concatenations, and left elements
				// always come before right ones. These nested results are not cached.
				foreach (var element in Extract<TBase>(arrays[1])) yield return element;
				foreach (var element in Extract<TBase>(arrays[2])) yield return element;
			}
		}

		/// <summary>
		/// Checks whether the argument is a valid TypeArray. And returns Type[] built from the passed type object.
		/// If type object is valid TypeArray, instance array of its elements will be returned 
		/// as a result, otherwise an exception is thrown.
		/// </summary>
		/// <exception cref="T:System.ArgumentNullException">Thrown when the <paramref name="type" /> or <paramref name="argName" /> is null.</exception>
		/// <exception cref="T:System.ArgumentException">Thrown when type argument is invalid TypeArray.</exception>
		/// <remarks>This method performs instantiation of the passed types,
		/// so this method should be used when type parameters are known at config time
		/// otherwise use method <see cref="M:JALMEFEN.Common.TypeArray.CheckAndExtract``1(System.Type,System.String)">
		/// CheckAndExtract</see></remarks>
		/// <param name="type">The TypeArray type.</param>
		/// <param name="argName">The name of the parameter.</param>
		/// <returns />
		public static TBase[] CheckAndExtractInstances<TBase>(Type type, string? argName = null)
			=> CheckAndExtract<TBase>(type, argName)
				.Select(Activator.CreateInstance)
				.Cast<TBase>()
				.ToArray();

		/// <summary>
		/// Converts elements to a constructed TypeArray of elements passed
		/// </summary>
		/// <exception cref="T:System.ArgumentException">Thrown when any of <paramref name="elements" /> not a TBase descendant.</exception>
		/// <exception cref="T:System.ArgumentNullException">Thrown when the <paramref name="elements" /> is null.</exception>
		/// <typeparam name="TBase">The base type the elements inherit</typeparam>
		/// <param name="elements">The typed elements for the array.</param>
		/// <returns />
		public static Type Construct<TBase>(params Type[]? elements)
		{
			// A null or empty element list gives the empty array type instead of throwing.
			if (elements?.Any() != true) return typeof(TypeArrayOf<TBase>.Empty);
			if (!elements.All(t => typeof(TBase).IsAssignableFrom(t)))
				throw new ArgumentException($"All elements should be {typeof(TBase).Name} descendants", nameof(elements));
			string? filledWithName = MainTools.GetGenericSimpleName(typeof(TypeArrayOf<>.FilledWith<>));
			// The FilledWith variant takes one more type parameter than there are elements, for
			// TBase: 3 elements select the nested type with 4 parameters. If no variant has that
			// arity, First throws InvalidOperationException.
			var filledWithType = typeof(TypeArrayOf<TBase>).GetNestedTypes().First(nt => nt.Name.Contains(filledWithName) && nt.GetGenericArguments().Length == elements.Length + 1);
			// TBase goes first so that Extract's Skip(1) yields exactly the given elements.
			return filledWithType.MakeGenericType(elements.Prepend(typeof(TBase)).ToArray());
		}


		/// <summary>
		/// Converts element type, or array type to valid TypeArrayOf type
		/// </summary>
		/// <exception cref="T:System.ArgumentException">Thrown when <paramref name="singleElementOrArray" /> is neither a valid TBase descendant or valid TypeArray</exception>
		/// <typeparam name="TBase">The base type the element inherits</typeparam>
		/// <param name="singleElementOrArray">Single element type or TypeArray type</param>
		/// <returns />
		public static Type EmptyOrSingleOrSelf<TBase>(Type? singleElementOrArray)
		{
			// Null maps to the empty array rather than throwing.
			if (singleElementOrArray == null) return typeof(TypeArrayOf<TBase>.Empty);
			// The element check comes first, so a type that is a TBase is wrapped as a one-element
			// array even if it is also an array type.
			if (typeof(TBase).IsAssignableFrom(singleElementOrArray))
				return Construct<TBase>(singleElementOrArray);
			if (IsTypeArrayOf<TBase>(singleElementOrArray))
				return singleElementOrArray;
			throw new ArgumentException("Passed argument neither a corresponding array nor a corresponding array element",
				nameof(singleElementOrArray));
		}

		/// <summary>Whether the type is TypeArrayOf descendant.</summary>
		/// <typeparam name="TBase">The base type elements inherit.</typeparam>
		/// <param name="type">The TypeArray type.</param>
		/// <returns />
		public static bool IsTypeArrayOf<TBase>(Type? type)
			=> type?.GetInterfaces()
				.Any(i => i.IsGenericType && typeof(ITypeArrayOf<TBase>).IsAssignableFrom(i))
				?? false;

		/// <summary>
		/// Whether the type is a valid TBase descendant
		/// </summary>
		/// <typeparam name="TBase">The base type the element inherits</typeparam>
		/// <param name="type">The element type</param>
		/// <returns />
		public static bool IsCompatibleElement<TBase>(Type? type)
			=> type != null && typeof(TBase).IsAssignableFrom(type);
	}
}
