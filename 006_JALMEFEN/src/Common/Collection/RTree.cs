/*
 * Stores rectangles in a tree whose nodes hold at most the given size, 32 by default, and answers
 * intersection queries by searching from the root. The root is created as a leaf on the first add.
 * When an add at the root returns split nodes, a new branch root takes them and the tree grows one
 * level.
 */
using System.Collections.Generic;
using System.Linq;

namespace JALMEFEN.Common.Collection;

[PXInternalUseOnly]
public class RTree
{
	private static List<Rect> EmptyList = new List<Rect>();

	private int _maxSize;

	private RNode? root;

	private int _count;

	public int Count => _count;

	public RTree(int maxNodeSize)
	{
		_maxSize = maxNodeSize;
	}

	public RTree()
		: this(32)
	{
	}

	public List<Rect> FindIntersecting(Rect rect)
	{
		if (root == null)
		{
			// Empty results are the one shared static list, not a new list for each call.
			return EmptyList;
		}
		if (!rect.Overlaps(root))
		{
			return EmptyList;
		}
		return root.Search(rect).ToList();
	}

	public void Add(Rect rect)
	{
		_count++;
		if (root == null)
		{
			root = new RLeaf(_maxSize);
		}
		List<RNode> splitNodes = root.Add(rect, _maxSize, EmptyList);
		if (splitNodes != null)
		{
			root = new RBranch(_maxSize);
			root.AddRange(splitNodes);
		}
	}

	public void Replace(List<Rect> oldRects, Rect newRect)
	{
		// One new rectangle takes the place of the old ones, so replacing 3 rectangles lowers the
		// count by 2.
		_count -= oldRects.Count - 1;
		List<RNode> splitNodes = root.Add(newRect, _maxSize, oldRects);
		if (splitNodes != null)
		{
			root = new RBranch(_maxSize);
			root.AddRange(splitNodes);
		}
	}

	public IEnumerable<Rect> GetRectangles()
	{
		if (root == null)
		{
			return Enumerable.Empty<Rect>();
		}
		return root.GetRectangles();
	}

	public void Validate()
	{
		foreach (Rect rectangle in GetRectangles())
		{
			int occurrences = 0;
			foreach (Rect otherRectangle in GetRectangles())
			{
				if (ReferenceEquals(rectangle, otherRectangle))
				{
					occurrences++;
				}
				else
				{
					rectangle.Overlaps(otherRectangle);
				}
			}
		}
	}
}
