/*
 * Identifies a wiki page by company and page id, with value equality, and builds query conditions
 * on the WPage columns that narrow step by step: the page, then the page in one language, then one
 * revision in that language.
 */
using System;

using JALMEFEN.DbServices.QueryObjectModel;

using static JALMEFEN.DbServices.QueryObjectModel.Yaql;

namespace JALMEFEN.BulkInsert.SpecialUpgrade.WikiMigration.Models
{
	internal readonly struct WikiPageKey : IEquatable<WikiPageKey>
	{
		public WikiPageKey(int companyId, Guid pageId)
		{
			CompanyId = companyId;
			PageId = pageId;
		}

		public int CompanyId { get; }

		public Guid PageId { get; }

		/// <summary>
		/// Builds on the language condition, so a row must match company, page, language and
		/// PageRevisionID all together.
		/// </summary>
		public YaqlCondition ToRevisionCondition(string language, int revisionId)
			=> and(
				ToLanguageCondition(language),
				@eq(column(nameof(WPage.PageRevisionID)), revisionId)
			);

		public YaqlCondition ToPageCondition()
			=> and(
				@eq(column(nameof(WPage.CompanyID)), CompanyId),
				@eq(column(nameof(WPage.PageID)), PageId)
			);

		public YaqlCondition ToLanguageCondition(string language)
			=> and(
				ToPageCondition(),
				@eq(column(nameof(WPage.Language)), language)
			);

		public bool Equals(WikiPageKey other)
			=> CompanyId == other.CompanyId && PageId.Equals(other.PageId);

		public override bool Equals(object obj) => obj is WikiPageKey key && Equals(key);

		/// <summary>
		/// Hashes the same way as the file key, with the company id multiplied by 397 before the
		/// XOR.
		/// </summary>
		public override int GetHashCode() => (CompanyId * 397) ^ PageId.GetHashCode();
	}
}
