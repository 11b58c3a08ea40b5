using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using JetBrains.Annotations;

namespace JALMEFEN.Common
{
	/// <summary>
	/// Defines a composition of several objects that are wrapped in an immutable wrapper.
	/// </summary>
	[ImmutableObject(true)]
	public class Composite : IEquatable<Composite>, IEnumerable<object>
	{
		/// <summary>
		/// The parameterless constructor sets only this field, so elements are composed on first
		/// read rather than during construction.
		/// </summary>
		private readonly Lazy<IReadOnlyList<object>>? _lazyElements;
		/// <summary>
		/// The element-list constructor sets only this field, from a copy taken with ToArray, so
		/// later changes to the source sequence do not show here.
		/// </summary>
		private readonly IReadOnlyList<object>? _eagerElements;

		[NotNull]
		private IReadOnlyList<object> Elements => _eagerElements ?? _lazyElements?.Value ?? Array<object>.Empty;

		/// <summary>Initializes a new instance of the <see cref="Composite"/> class.</summary>
		/// <param name="elements">The elements.</param>
		protected Composite([NotNull, ItemCanBeNull] IEnumerable<object> elements)
			=> _eagerElements = elements.ToArray();

		/// <summary>Initializes a new instance of the <see cref="Composite"/> class.</summary>
		protected Composite()
			=> _lazyElements = Lazy.By(ComposeElements);

		/// <summary>
		/// This runs when the elements are first read, not while a constructor is running, so a
		/// derived class can build the list from its own fields.
		/// </summary>
		[NotNull]
		protected virtual IReadOnlyList<object> ComposeElements() => Array<object>.Empty;

		protected object this[int index] => Elements[index];

		public bool Equals(Composite other)
		{
			if (other is null)
				return false;
			if (ReferenceEquals(this, other))
				return true;
			// The count check rejects groups of different length before SequenceEqual walks any
			// elements. Elements are then compared in order with default equality.
			return Elements.Count == other.Elements.Count && Elements.SequenceEqual(other.Elements);
		}

		public override bool Equals(object obj)
		{
			if (obj is null)
				return false;
			if (ReferenceEquals(this, obj))
				return true;
			// A value that is not a composite is wrapped as a one-item group, so a composite
			// holding only 5 equals 5.
			if (!(obj is Composite other))
				other = new Composite(new[] {obj});
			return Equals(other);
		}

		/// <summary>
		/// The hash is taken over the element sequence, so groups that are equal here also hash
		/// alike.
		/// </summary>
		public override int GetHashCode() => Elements?.GetHashCodeOfSequence() ?? 0;

		/// <summary>
		/// The static object.Equals gives true when both sides are null and false when only one is.
		/// Otherwise it calls the overridden Equals.
		/// </summary>
		public static bool operator ==(Composite left, Composite right) => Equals(left, right);

		public static bool operator !=(Composite left, Composite right) => !Equals(left, right);

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

		/// <summary>Returns an enumerator that iterates through the collection.</summary>
		/// <returns>An <see cref="IEnumerator{T}"/> that can be used to iterate through the collection.</returns>
		[NotNull]
		public IEnumerator<object> GetEnumerator() => Elements.GetEnumerator();

		/// <summary>
		/// Create(1, "a") prints as "Composite(1, a)".
		/// </summary>
		public override string ToString() => $"Composite({string.Join(", ", Elements)})";

		/// <summary>Gets the components count.</summary>
		public int ComponentsCount => Elements.Count;

		/// <summary>Creates composite by consequently adding <paramref name="others"/>.</summary>
		/// <param name="others">Other elements (optional).</param>
		/// <returns>An immutable composite of length <c><paramref name="others"/>.Length</c>.</returns>
		[NotNull]
		public static Composite Create([CanBeNull] params object[] others)
			=> new Composite(others ?? new object[1]);

		/// <summary>Creates composite by providing a single element. This is considered to be scaling.</summary>
		/// <typeparam name="T1">Type of <paramref name="single"/>.</typeparam>
		/// <param name="single">The single object to compose.</param>
		/// <returns><see cref="Composite{T1}"/> containing just a single <paramref name="single"/>.</returns>
		[NotNull]
		public static Composite<T1> Create<T1>(T1 single) => new Composite<T1>(single);

		/// <summary>Creates composite by providing two elements, <paramref name="first"/> and
		/// <paramref name="second"/>.</summary>
		/// <typeparam name="T1">Type of <paramref name="first"/>.</typeparam>
		/// <typeparam name="T2">Type of <paramref name="second"/>.</typeparam>
		/// <param name="first">The first object to compose.</param>
		/// <param name="second">The second object to compose.</param>
		/// <returns><see cref="Composite{T1,T2}"/> containing <paramref name="first"/> and
		/// <paramref name="second"/>.</returns>
		[NotNull]
		public static Composite<T1, T2> Create<T1, T2>(T1 first, T2 second) => new Composite<T1, T2>(first, second);

		[NotNull]
		public static Composite<T1, T2, T3> Create<T1, T2, T3>(T1 first, T2 second, T3 third)
			=> new Composite<T1, T2, T3>(first, second, third);

		[NotNull]
		public static Composite<T1, T2, T3, T4> Create<T1, T2, T3, T4>(T1 first, T2 second, T3 third, T4 forth)
			=> new Composite<T1, T2, T3, T4>(first, second, third, forth);

		[NotNull]
		public static Composite<T1, T2, T3, T4, T5> Create<T1, T2, T3, T4, T5>(T1 first, T2 second, T3 third,
		                                                                       T4 forth, T5 fifth)
			=> new Composite<T1, T2, T3, T4, T5>(first, second, third, forth, fifth);

		[NotNull]
		public static Composite<T1, T2, T3, T4, T5, T6> Create<T1, T2, T3, T4, T5, T6>(T1 first, T2 second, T3 third,
		                                                                               T4 forth, T5 fifth, T6 sixth)
			=> new Composite<T1, T2, T3, T4, T5, T6>(first, second, third, forth,
			                                         fifth, sixth);

		[NotNull]
		public static Composite<T1, T2, T3, T4, T5, T6, T7> Create<T1, T2, T3, T4, T5, T6, T7>(
			T1 first, T2 second, T3 third, T4 forth, T5 fifth, T6 sixth, T7 seventh)
			=> new Composite<T1, T2, T3, T4, T5, T6, T7>(first, second, third, forth,
			                                             fifth, sixth, seventh);

		[NotNull]
		public static Composite<T1, T2, T3, T4, T5, T6, T7, T8> Create<T1, T2, T3, T4, T5, T6, T7, T8>(
			T1 first, T2 second, T3 third, T4 forth, T5 fifth, T6 sixth, T7 seventh, T8 eighth)
			=> new Composite<T1, T2, T3, T4, T5, T6, T7, T8>(first, second, third, forth,
			                                                 fifth, sixth, seventh, eighth);
	}
}
