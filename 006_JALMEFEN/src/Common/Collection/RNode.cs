using System.Collections.Generic;
using System.Linq;

namespace JALMEFEN.Common.Collection
{
	/// <summary>
	/// A node of the RTree. Its bounds cover all its entries: plain rectangles in a leaf, nodes in
	/// a branch.
	/// </summary>
	internal abstract class RNode : Rect
	{
		protected List<Rect> Nodes;

		protected RNode(int capacity)
		{
			Nodes = new List<Rect>(capacity);
		}

		public abstract List<Rect> Search(Rect rect);

		/// <summary>
		/// Returns the parts that replace this node when it split, otherwise null.
		/// </summary>
		public abstract List<RNode> Add(Rect rect, int maxNodes, List<Rect> oldRect);

		public abstract bool Delete(List<Rect> oldRect);

		public virtual IEnumerable<Rect> GetRectangles()
		{
			return Nodes.SelectMany(n => ((RNode)n).GetRectangles());
		}

		public void AddRange(List<RNode> nodes)
		{
			Nodes.AddRange(nodes);
			RecalcBoundaries();
		}

		/// <summary>
		/// Widens the bounds to cover the rectangle too.
		/// </summary>
		protected void RecalcBoundaries(Rect rect)
		{
			Rect joined = Join(rect);
			MinX = joined.MinX;
			MaxX = joined.MaxX;
			MinY = joined.MinY;
			MaxY = joined.MaxY;
		}

		/// <summary>
		/// Sets the bounds to cover exactly the current entries; without entries the node is empty.
		/// </summary>
		protected void RecalcBoundaries()
		{
			MinX = MaxX = MinY = MaxY = -1;
			foreach (Rect node in Nodes)
			{
				RecalcBoundaries(node);
			}
		}

		/// <summary>
		/// Splits the entries into two nodes of this kind: ordered along the wider side of the
		/// bounds, the first half and the rest.
		/// </summary>
		protected List<RNode> Split()
		{
			List<Rect> ordered = MaxX - MinX >= MaxY - MinY
				? Nodes.OrderBy(n => n.MinX).ToList()
				: Nodes.OrderBy(n => n.MinY).ToList();
			int half = ordered.Count / 2;
			return new List<RNode> { newNode(ordered.Take(half)), newNode(ordered.Skip(half)) };
		}

		private RNode newNode(IEnumerable<Rect> entries)
		{
			RNode node = this is RLeaf ? new RLeaf(Nodes.Capacity) : new RBranch(Nodes.Capacity);
			node.Nodes.AddRange(entries);
			node.RecalcBoundaries();
			return node;
		}
	}
}
