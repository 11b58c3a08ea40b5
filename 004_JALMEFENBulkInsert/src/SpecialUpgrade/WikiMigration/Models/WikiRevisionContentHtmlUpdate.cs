/*
 * Describes one HTML content write. The page key, language and revision id pick the target
 * revision, and ContentHtml is the value to store.
 */
namespace JALMEFEN.BulkInsert.SpecialUpgrade.WikiMigration.Models;

internal readonly struct WikiRevisionContentHtmlUpdate
{
	public WikiRevisionContentHtmlUpdate(WikiPageKey pageKey, string language, int revisionId, string contentHtml)
	{
		PageKey = pageKey;
		Language = language;
		RevisionId = revisionId;
		ContentHtml = contentHtml;
	}

	public WikiPageKey PageKey { get; }

	public string Language { get; }

	public int RevisionId { get; }

	public string ContentHtml { get; }
}
