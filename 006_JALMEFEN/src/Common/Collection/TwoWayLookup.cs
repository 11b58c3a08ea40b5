/*
 * Keeps a many-to-many relation between left and right values in two mirrored Lookups, one keyed
 * by lefts and one by rights, plus a hash set of links. Every link change goes to all three, so
 * the maps answer per-side queries and the set answers whether a pair is linked. A value can be
 * registered with no links. An optional predicate links a newly registered value to each matching
 * value already present on the other side.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace JALMEFEN.Common.Collection;

/// <summary>
/// A special collection that can be keyed for two different sets of values,
/// thus allowing the consumer to do lookups both ways.
/// </summary>
public class TwoWayLookup<TLeft, TRight>
{
	private readonly Func<TLeft, TRight, bool> _autoLinkPredicate;

	private readonly IEqualityComparer<TLeft> _leftComparer;

	private readonly IEqualityComparer<TRight> _rightComparer;

	private readonly Lookup<TLeft, TRight> _leftToRightMap;

	private readonly Lookup<TRight, TLeft> _rightToLeftMap;

	/// <summary>
	/// Compared by both sides' comparers, so a pair is stored once however often it is linked.
	/// </summary>
	private readonly HashSet<LinkEntry<TLeft, TRight>> _links;

	public TwoWayLookup(IEqualityComparer<TLeft>? leftComparer = null, IEqualityComparer<TRight>? rightComparer = null, Func<TLeft, TRight, bool>? autoLinkPredicate = null)
	{
		_autoLinkPredicate = autoLinkPredicate;
		_leftComparer = leftComparer ?? EqualityComparer<TLeft>.Default;
		_rightComparer = rightComparer ?? EqualityComparer<TRight>.Default;
		_leftToRightMap = new Lookup<TLeft, TRight>(_leftComparer, _rightComparer);
		_rightToLeftMap = new Lookup<TRight, TLeft>(_rightComparer, _leftComparer);
		_links = new HashSet<LinkEntry<TLeft, TRight>>(LinkEntry.MakeComparer(_leftComparer, _rightComparer));
	}

	public IEnumerable<TRight> RightsFor(TLeft left)
	{
		return _leftToRightMap[left];
	}

	public IEnumerable<TLeft> LeftsFor(TRight right)
	{
		return _rightToLeftMap[right];
	}

	public TwoWayLookup<TLeft, TRight> AddRange(IEnumerable<TLeft> lefts)
	{
		foreach (TLeft left in lefts)
		{
			Add(left);
		}
		return this;
	}

	public TwoWayLookup<TLeft, TRight> AddRange(IEnumerable<TRight> rights)
	{
		foreach (TRight right in rights)
		{
			Add(right);
		}
		return this;
	}

	public TwoWayLookup<TLeft, TRight> Add(TLeft left)
	{
		if (!_leftToRightMap.Contains(left))
		{
			if (_autoLinkPredicate != null)
			{
				foreach (TRight rightValue in RightValues)
				{
					// The right value is already a key in the right map, so linking only adds into
					// its group and does not change the key collection being iterated.
					if (_autoLinkPredicate(left, rightValue))
					{
						Add(left, rightValue);
					}
				}
			}
			// Registers the left even when nothing matched; if links were made, it is already a
			// key and this call does nothing.
			_leftToRightMap.Add(left);
		}
		return this;
	}

	public TwoWayLookup<TLeft, TRight> Add(TRight right)
	{
		if (!_rightToLeftMap.Contains(right))
		{
			if (_autoLinkPredicate != null)
			{
				foreach (TLeft leftValue in LeftValues)
				{
					if (_autoLinkPredicate(leftValue, right))
					{
						Add(leftValue, right);
					}
				}
			}
			_rightToLeftMap.Add(right);
		}
		return this;
	}

	public TwoWayLookup<TLeft, TRight> Add(TLeft leftValue, TRight rightValue)
	{
		return Link(leftValue, rightValue);
	}

	public TwoWayLookup<TLeft, TRight> Link(TLeft leftValue, TRight rightValue)
	{
		// Both maps gain the values as keys if they are missing, without running the auto-link
		// predicate, and the hash sets ignore a repeat of an existing link.
		LinkEntry<TLeft, TRight> linkEntry = LinkEntry.Make(leftValue, rightValue);
		_leftToRightMap.Add(linkEntry);
		_rightToLeftMap.Add(linkEntry.ViceVersa);
		_links.Add(linkEntry);
		return this;
	}

	public TwoWayLookup<TLeft, TRight> Remove(TLeft left)
	{
		_leftToRightMap.Remove(left);
		// On the right-keyed map this removes the left from every right's group, while the rights
		// themselves stay registered.
		_rightToLeftMap.Remove(left);
		_links.RemoveWhere((LinkEntry<TLeft, TRight> link) => _leftComparer.Equals(link.Left, left));
		return this;
	}

	public TwoWayLookup<TLeft, TRight> Remove(TRight right)
	{
		_leftToRightMap.Remove(right);
		_rightToLeftMap.Remove(right);
		_links.RemoveWhere((LinkEntry<TLeft, TRight> link) => _rightComparer.Equals(link.Right, right));
		return this;
	}

	public TwoWayLookup<TLeft, TRight> Remove(TLeft leftValue, TRight rightValue)
	{
		return Unlink(leftValue, rightValue);
	}

	public TwoWayLookup<TLeft, TRight> Unlink(TLeft leftValue, TRight rightValue)
	{
		LinkEntry<TLeft, TRight> linkEntry = LinkEntry.Make(leftValue, rightValue);
		// Only the pair is dropped; both values stay registered, so CountLefts and CountRights do
		// not change.
		_leftToRightMap.Remove(linkEntry);
		_rightToLeftMap.Remove(linkEntry.ViceVersa);
		_links.Remove(linkEntry);
		return this;
	}

	public void Clear()
	{
		_leftToRightMap.Clear();
		_rightToLeftMap.Clear();
		_links.Clear();
	}

	public bool Contains(TLeft left)
	{
		return _leftToRightMap.Contains(left);
	}

	public bool Contains(TRight right)
	{
		return _rightToLeftMap.Contains(right);
	}

	/// <summary>
	/// Answered from the link set rather than from the maps, in a single hash lookup.
	/// </summary>
	public bool Contains(TLeft left, TRight right)
	{
		return _links.Contains(LinkEntry.Make(left, right));
	}

	public int CountLefts => _leftToRightMap.CountKeys;

	public int CountRights => _rightToLeftMap.CountKeys;

	public int CountLinks => _links.Count;

	public IEnumerable<TLeft> LeftValues => _leftToRightMap.Keys;

	public IEnumerable<TRight> RightValues => _rightToLeftMap.Keys;

	public IEnumerable<LinkEntry<TLeft, TRight>> Links => _links;
}
