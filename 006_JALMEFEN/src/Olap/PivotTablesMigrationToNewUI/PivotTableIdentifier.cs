/*
 * Identifies a pivot table by an integer table ID, a note GUID, or both, where either may be
 * absent. TryParse turns a loosely typed value into an identifier, trying a GUID before an
 * integer, so a parsed result carries only one of the two. Equality and hashing compare both
 * fields exactly, while IsEquivalentTo matches on whichever ID both sides have. All public
 * constructors route through one private constructor, and the struct is immutable.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace JALMEFEN.Olap.PivotTablesMigrationToNewUI
{
	[JALMEFEN.Common.PXInternalUseOnly]
	public readonly struct PivotTableIdentifier : IEquatable<PivotTableIdentifier>
	{
		private readonly int? _pivotTableId;
		private readonly Guid? _pivotNoteId;

	    /// <summary>
	    /// True when neither ID is set, which only the default value can produce, since every
	    /// public constructor sets at least one ID.
	    /// </summary>
	    public bool IsTrivial => !PivotTableID.HasValue && !PivotNoteID.HasValue;

		/// <summary>
		/// The attribute lets nullable analysis treat both IDs as non-null after this returns true.
		/// </summary>
		[MemberNotNullWhen(true, nameof(PivotTableID), nameof(PivotNoteID))]
		public bool HasBothPivotTableIdAndNoteID => PivotTableID.HasValue && PivotNoteID.HasValue;

		public int? PivotTableID => _pivotTableId;
		public Guid? PivotNoteID => _pivotNoteId;

		public PivotTableIdentifier(int pivotTableID)
			: this(pivotTableID: pivotTableID, pivotNoteID: null)
		{
		}

		public PivotTableIdentifier(Guid pivotNoteID)
			: this(pivotTableID: null, pivotNoteID: pivotNoteID)
		{
		}

		public PivotTableIdentifier(int pivotTableID, Guid pivotNoteID)
			: this(pivotTableID: (int?)pivotTableID, pivotNoteID: (Guid?)pivotNoteID)
		{
		}

		private PivotTableIdentifier(int? pivotTableID, Guid? pivotNoteID)
		{
			this._pivotTableId = pivotTableID;
			this._pivotNoteId = pivotNoteID;
		}

		public override string ToString()
		{
			// Prefers the note GUID over the table ID, and a trivial identifier yields an empty
			// string.
			return PivotNoteID?.ToString() ?? PivotTableID?.ToString() ?? string.Empty;
		}

		public bool IsEquivalentTo(PivotTableIdentifier? other)
		{
			if (other is null)
				return false;

			var otherValue = (PivotTableIdentifier)other;

			// When both sides are complete, both IDs must match, so (5, G1) against (5, G2) is
			// false even though the table IDs agree.
			if (HasBothPivotTableIdAndNoteID && otherValue.HasBothPivotTableIdAndNoteID)
				return PivotTableID == otherValue.PivotTableID && PivotNoteID == otherValue.PivotNoteID;
			
			// Otherwise the table ID decides whenever both sides have one, with no fallback to the
			// note ID: (5, G) against (5) is true, but (5, G) against (7) is false.
			if (PivotTableID.HasValue && otherValue.PivotTableID.HasValue)
				return PivotTableID == otherValue.PivotTableID;

			if (PivotNoteID.HasValue && otherValue.PivotNoteID.HasValue)
				return PivotNoteID == otherValue.PivotNoteID;

			// Sides that share no ID, including two trivial identifiers, are never equivalent.
			return false;
		}

		public static PivotTableIdentifier? TryParse(object pivotTableIdObj)
		{
			if (pivotTableIdObj is null)
				return null;

			// The GUID attempt runs first, and an integer or numeric string never parses as a
			// GUID, so such input falls through to the integer attempt.
			Guid? pivotNoteIdOpt = TryParseAsGuid(pivotTableIdObj);
			if (pivotNoteIdOpt != null)
				return new PivotTableIdentifier(pivotNoteIdOpt.Value);

		    int? pivotTableIDOpt = TryParseAsInt(pivotTableIdObj);
			if (pivotTableIDOpt != null)
				return new PivotTableIdentifier(pivotTableIDOpt.Value);

			return null;
		}

		private static Guid? TryParseAsGuid(object pivotTableIdObj)
		{
			switch (pivotTableIdObj)
			{
				case Guid id:
					return id;

				case string str:
					return Guid.TryParse(str, out Guid parsedFromString) ? (Guid?)parsedFromString : null;

				default:
					// Other types are tried through their string form.
					return Guid.TryParse(pivotTableIdObj.ToString(), out Guid other) ? (Guid?)other : null;
			}
		}

		private static int? TryParseAsInt(object pivotTableIdObj)
		{
			switch (pivotTableIdObj)
			{
				case long longValue:
					// Values outside the int range give null rather than wrapping, so 3000000000L
					// is rejected.
					return longValue <= int.MaxValue && longValue >= int.MinValue ? (int?)(int)longValue : null;

				case int intValue:
					return intValue;

				case short shortValue:
					return shortValue;

				case byte byteValue:
					return byteValue;

				case string str:
					return int.TryParse(str, out int parsedFromString) ? (int?)parsedFromString : null;

				default:
					// Other types, such as decimals, go through their string form, so 5.0m fails
					// because its text is not a plain integer.
					return int.TryParse(pivotTableIdObj?.ToString(), out int parsed) ? (int?)parsed : null;
			}
		}

		
		// ReSharper disable once UnusedMember.Local
		private bool PrintMembers(StringBuilder builder)
		{
		    // Writes the members as "Name = value" pairs, and a missing ID appends nothing after
		    // its label.
		    builder.Append("IsTrivial = ");
		    builder.Append(IsTrivial);
		    builder.Append(", HasBothPivotTableIdAndNoteID = ");
		    builder.Append(HasBothPivotTableIdAndNoteID);
		    builder.Append(", PivotTableID = ");
		    builder.Append(PivotTableID);
		    builder.Append(", PivotNoteID = ");
		    builder.Append(PivotNoteID);
		    return true;
		}

		public static bool operator !=(PivotTableIdentifier left, PivotTableIdentifier right) => !(left == right);
		public static bool operator ==(PivotTableIdentifier left, PivotTableIdentifier right) => left.Equals(right);
		/// <summary>
		/// Combines both fields so that identifiers differing in either ID tend to hash apart; a
		/// missing ID contributes zero.
		/// </summary>
		public override int GetHashCode() => _pivotTableId.GetHashCode() * -1521134295 + _pivotNoteId.GetHashCode();
		public override bool Equals(object obj) => obj is PivotTableIdentifier && Equals((PivotTableIdentifier)obj);
		/// <summary>
		/// Requires an exact match of both fields, unlike IsEquivalentTo, so (5, G) does not equal
		/// (5).
		/// </summary>
		public bool Equals(PivotTableIdentifier other) => _pivotTableId == other._pivotTableId & _pivotNoteId == other._pivotNoteId;
	}
}
