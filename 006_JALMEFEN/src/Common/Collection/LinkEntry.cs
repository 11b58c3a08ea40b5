/*
 * Holds an immutable pair of linked values and builds equality comparers for such pairs, using one
 * comparer per side and falling back to the default comparer for a side given as null. Code
 * outside the assembly creates pairs through Make, since the constructor is internal.
 */
using System.Collections.Generic;

namespace JALMEFEN.Common.Collection;

public struct LinkEntry<TLeft, TRight>
{
	public TLeft Left { get; }

	public TRight Right { get; }

	internal LinkEntry(TLeft left, TRight right)
	{
		Left = left;
		Right = right;
	}

	/// <summary>
	/// Swaps the sides, so a left-to-right link can be stored in a map keyed by the right value.
	/// </summary>
	public LinkEntry<TRight, TLeft> ViceVersa => new LinkEntry<TRight, TLeft>(Right, Left);
}

public static class LinkEntry
{
	private class LinkComparer<TLeft, TRight> : IEqualityComparer<LinkEntry<TLeft, TRight>>
	{
		private readonly IEqualityComparer<TLeft> _leftComparer;

		private readonly IEqualityComparer<TRight> _rightComparer;

		public LinkComparer(IEqualityComparer<TLeft>? leftComparer, IEqualityComparer<TRight>? rightComparer)
		{
			_leftComparer = leftComparer ?? EqualityComparer<TLeft>.Default;
			_rightComparer = rightComparer ?? EqualityComparer<TRight>.Default;
		}

		public bool Equals(LinkEntry<TLeft, TRight> x, LinkEntry<TLeft, TRight> y)
		{
			return _leftComparer.Equals(x.Left, y.Left) && _rightComparer.Equals(x.Right, y.Right);
		}

		public int GetHashCode(LinkEntry<TLeft, TRight> obj)
		{
			// Multiplication binds tighter than XOR, so the left hash is scaled by 397 before
			// mixing and the two sides do not combine symmetrically.
			return _leftComparer.GetHashCode(obj.Left) * 397 ^ _rightComparer.GetHashCode(obj.Right);
		}
	}

	public static LinkEntry<TLeft, TRight> Make<TLeft, TRight>(TLeft left, TRight right)
	{
		return new LinkEntry<TLeft, TRight>(left, right);
	}

	public static IEqualityComparer<LinkEntry<TLeft, TRight>> MakeComparer<TLeft, TRight>(IEqualityComparer<TLeft>? leftComparer = null, IEqualityComparer<TRight>? rightComparer = null)
	{
		return new LinkComparer<TLeft, TRight>(leftComparer, rightComparer);
	}
}
