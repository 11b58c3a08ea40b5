/*
 * Identifies a file by company and file id together, with value equality, so it can serve as a key
 * in hash-based collections.
 */
using System;

namespace JALMEFEN.BulkInsert.SpecialUpgrade.WikiMigration.Models
{
	internal readonly struct WikiFileKey : IEquatable<WikiFileKey>
	{
		public WikiFileKey(int companyId, Guid fileId)
		{
			CompanyId = companyId;
			FileId = fileId;
		}

		public int CompanyId { get; }

		public Guid FileId { get; }

		public bool Equals(WikiFileKey other)
			=> CompanyId == other.CompanyId && FileId.Equals(other.FileId);

		public override bool Equals(object obj) => obj is WikiFileKey key && Equals(key);

		/// <summary>
		/// The company id is multiplied by 397 before the XOR, so the same file id under different
		/// companies usually hashes differently.
		/// </summary>
		public override int GetHashCode() => (CompanyId * 397) ^ FileId.GetHashCode();
	}
}
