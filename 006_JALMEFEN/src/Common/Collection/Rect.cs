/*
 * Integer rectangle with inclusive bounds; the parameterless constructor sets every field to -1,
 * which marks it as uninitialized. Overlap and containment are tested one axis at a time through
 * IsOutside and IsInside. Join returns the bounding box of two rectangles and treats an
 * uninitialized one as empty. JoinInLine merges two rectangles only when one holds the other or
 * they line up along a shared edge. Equals and GetHashCode use the four coordinates, so rectangles
 * with equal coordinates match in collections.
 */
using System;

namespace JALMEFEN.Common.Collection
{
	public class Rect
	{
		public int MinX { get; protected set; }                         // Smallest X value
		public int MinY { get; protected set; }                         // Smallest Y value
		public int MaxX { get; protected set; }                         // Greatest X value
		public int MaxY { get; protected set; }                         // Greatest Y value

		/// <summary>
		/// The arguments come in the order minX, maxX, minY, maxY, not x then y pairs.
		/// </summary>
		public Rect(int minX, int maxX, int minY, int maxY)
		{
			MinX = minX;
			MinY = minY;
			MaxX = maxX;
			MaxY = maxY;
		}

		public Rect()
		{
			MaxX = MaxY = MinX = MinY = -1;
		}

		public bool Overlaps(Rect r)
		{
			// Shared edges count as overlap: [0,4] and [4,8] on one axis are not outside each
			// other.
			return !(IsOutside(MinX, MaxX, r.MinX, r.MaxX) || IsOutside(MinY, MaxY, r.MinY, r.MaxY));
		}

		protected static bool IsOutside(int srcMin, int srcMax, int otherMin, int otherMax)
		{
			return (otherMin < srcMin && otherMax < srcMin) || (otherMin > srcMax && otherMax > srcMax);
		}

		protected static bool IsInside(int srcMin, int srcMax, int otherMin, int otherMax)
		{
			return (otherMin >= srcMin && otherMax >= srcMin) && !(otherMin > srcMax || otherMax > srcMax);
		}

		public bool Contains(Rect r)
		{
			// An uninitialized rectangle neither contains nor is contained.
			if (MinX == -1 || r.MinX == -1)
				return false;
			return IsInside(MinX, MaxX, r.MinX, r.MaxX) && IsInside(MinY, MaxY, r.MinY, r.MaxY);
		}

		public int Area
		{
			get
			{
				if (MinX == -1)
					throw new ArgumentException("You can't calculate the area of uninitialized Rect");
				// Both bounds are included, so [2,4:1,1] has area 3×1 = 3.
				return (MaxX - MinX + 1) * (MaxY - MinY + 1);
			}
		}

		public override bool Equals(object obj)
		{
			Rect r = obj as Rect;
			if (r == null)
				return false;

			return MinX == r.MinX && MaxX == r.MaxX && MinY == r.MinY && MaxY == r.MaxY;
		}

		private static int Rotate8(int val)
		{
			return (val << 8) | (val >> 24);
		}

		public override int GetHashCode()
		{
			// Equal coordinates give equal hashes, which Equals requires.
			return MinX ^ Rotate8(MaxX ^ Rotate8(MinY ^ Rotate8(MaxY)));
		}

		public override string ToString()
		{
			return string.Format("[{0},{1}:{2},{3}]", MinX, MaxX, MinY, MaxY);
		}

		public Rect Join(Rect r)
		{
			if (MinX == -1)
				return r;
			if (r.MinX == -1)
				return this;

			return new Rect(Math.Min(MinX, r.MinX), Math.Max(MaxX, r.MaxX), Math.Min(MinY, r.MinY), Math.Max(MaxY, r.MaxY));
		}

		public Rect JoinInLine(Rect r)
		{
			//one is fully inside the other
			if (IsInside(MinX, MaxX, r.MinX, r.MaxX) && IsInside(MinY, MaxY, r.MinY, r.MaxY))
				return this;
			if (IsInside(r.MinX, r.MaxX, MinX, MaxX) && IsInside(r.MinY, r.MaxY, MinY, MaxY))
				return r;
			//one is stacked above the other with equal sides
			if (MinY == r.MinY && MaxY == r.MaxY)
			{
				// Example: [0,3:0,1] and [3,6:0,1] give [0,6:0,1], but [0,2:0,1] and [3,6:0,1] do
				// not merge, because 2 is less than 3.
				if (MinX <= r.MinX && MaxX >= r.MinX)
					return new Rect(MinX, Math.Max(MaxX, r.MaxX), MinY, MaxY);
				if (MinX <= r.MaxX && MaxX >= r.MaxX)
					return new Rect(Math.Min(MinX, r.MinX), MaxX, MinY, MaxY);
			}
			//one is stacked to the side of the other with equal sides
			if (MinX == r.MinX && MaxX == r.MaxX)
			{
				if (MinY <= r.MinY && MaxY >= r.MinY)
					return new Rect(MinX, MaxX, MinY, Math.Max(MaxY, r.MaxY));
				if (MinY <= r.MaxY && MaxY >= r.MaxY)
					return new Rect(MinX, MaxX, Math.Min(MinY, r.MinY), MaxY);
			}
			// Null when none of these cases applies, for example when the rectangles are apart or
			// their sides differ.
			return null;
		}
	}
}
