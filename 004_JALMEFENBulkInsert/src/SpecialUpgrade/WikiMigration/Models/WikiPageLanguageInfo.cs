/*
 * Records, for one language of a wiki page, the ids of its latest revision and of its latest
 * published revision.
 */
namespace JALMEFEN.BulkInsert.SpecialUpgrade.WikiMigration.Models;

internal readonly struct WikiPageLanguageInfo
{
    public WikiPageLanguageInfo(WikiPageKey pageKey, string language, int lastRevisionId, int lastPublishedId)
    {
        PageKey = pageKey;
        Language = language;
        LastRevisionId = lastRevisionId;
        LastPublishedId = lastPublishedId;
    }

    public WikiPageKey PageKey { get; }

    public string Language { get; }

    public int LastRevisionId { get; }

    public int LastPublishedId { get; }
}
