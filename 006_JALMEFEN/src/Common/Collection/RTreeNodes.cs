/*
 * Leaf and branch nodes of a rectangle tree. The nodes are themselves Rects, so a node's own
 * bounds can be tested against a query. Search descends only into nodes whose bounds overlap the
 * query rectangle. Add first removes the rectangles listed in oldRect, then passes the new one
 * down to the child whose joined area would be smallest. Any split result is handed back up, and
 * the parent puts it in place of that child. Delete only visits nodes that overlap the old
 * rectangles and calls RecalcBoundaries when an entry was removed.
 */
using System.Collections.Generic;
using System.Linq;

namespace JALMEFEN.Common.Collection
{
	internal class RLeaf : RNode
	{
		public RLeaf(int capacity)
			: base(capacity)
		{
		}

		public override List<Rect> Search(Rect rect)
		{
			List<Rect> found = new List<Rect>();
			// Testing the leaf's own bounds first lets a leaf that misses the query return an
			// empty list without checking each entry.
			if (rect.Overlaps(this))
			{
				foreach (Rect node in Nodes)
				{
					if (node.Overlaps(rect))
						found.Add(node);
				}
			}
			return found;
		}

		public override IEnumerable<Rect> GetRectangles()
		{
			foreach (Rect node in Nodes)
			{
				yield return node;
			}
		}

		public override List<RNode> Add(Rect rect, int maxNodes, List<Rect> oldRect)
		{
			if (rect.GetType() != typeof(Rect))
				throw new System.ArgumentException("Leaf nodes can contain Rects only");

			// List.Contains uses Rect.Equals, so old entries are matched by their coordinates, not
			// by reference.
			Nodes = Nodes.Where(a => !oldRect.Contains(a)).ToList();

			Nodes.Add(rect);
			RecalcBoundaries(rect);
			// A non-null result is what Split returns, and the parent uses it in place of this
			// leaf; null means the leaf still fits.
			if (Nodes.Count > maxNodes)
				return Split();
			return null;
		}

		public override bool Delete(List<Rect> oldRect)
		{
			List<Rect> oldInside = oldRect.Where(a => Overlaps(a)).ToList();

			if (oldInside.Count == 0)
				return false;

			List<Rect> remaining = Nodes.Where(a => !oldInside.Contains(a)).ToList();

			bool changed = Nodes.Count != remaining.Count;
			Nodes = remaining;
			if (changed)
				RecalcBoundaries();
			return changed;
		}
	}

	internal class RBranch : RNode
	{
		/// <summary>
		/// Passed as oldRect when a new leaf receives its first entry, so that leaf removes
		/// nothing.
		/// </summary>
		private static List<Rect> EmptyList = new List<Rect>();

		public RBranch(int capacity)
			: base(capacity)
		{
		}

		public override List<Rect> Search(Rect rect)
		{
			List<Rect> found = new List<Rect>();
			if (rect.Overlaps(this))
			{
				foreach (RNode node in Nodes)
				{
					found.AddRange(node.Search(rect));
				}
			}
			return found;
		}

		public override List<RNode> Add(Rect rect, int maxNodes, List<Rect> oldRect)
		{
			// A rectangle whose exact type is Rect is wrapped in a new leaf with the same list
			// capacity; a node is added directly.
			if (Nodes.Count == 0)
			{
				if (rect.GetType() == typeof(Rect))
				{
					RLeaf leaf = new RLeaf(Nodes.Capacity);
					leaf.Add(rect, maxNodes, EmptyList);
					Nodes.Add(leaf);
				}
				else
					Nodes.Add(rect);
				RecalcBoundaries(rect);
				return null;
			}
			else
			{
				Delete(oldRect);

				//Find best empty room for the rect
				RNode bestChild = Nodes[0] as RNode;
				// Example: children [0,4:0,4] and [10,12:0,2] with new [11,11:1,1] give joined
				// areas 60 and 9, so the second child is chosen; on a tie the earlier child is
				// kept.
				int bestArea = bestChild.Join(rect).Area;

				foreach (RNode node in Nodes.Skip(1))
				{
					Rect joined = node.Join(rect);
					if (joined.Area < bestArea)
					{
						bestChild = node;
						bestArea = joined.Area;
					}
				}
				List<RNode> splitNodes = bestChild.Add(rect, maxNodes, oldRect);
				if (splitNodes != null)
				{
					// If this branch then has more than maxNodes children, it splits as well and
					// the split moves one level up.
					Nodes.Remove(bestChild);
					Nodes.AddRange(splitNodes);
					if (Nodes.Count > maxNodes)
					{
						RecalcBoundaries();
						return Split();
					}
				}
				RecalcBoundaries();
				return null;
			}
		}

		public override bool Delete(List<Rect> oldRect)
		{
			bool changed = false;
			List<Rect> oldInside = oldRect.Where(a => Overlaps(a)).ToList();
			if (oldInside.Count == 0)
				return false;
			foreach (Rect node in Nodes)
			{
				// Each child receives only the old rectangles that overlap its bounds; the |=
				// keeps the result true once any child has changed.
				List<Rect> oldInNode = oldInside.Where(a => node.Overlaps(a)).ToList();
				if (oldInNode.Count > 0)
				{
					changed |= (node as RNode).Delete(oldInNode);
				}
			}
			if (changed)
				RecalcBoundaries();
			return changed;
		}
	}
}
