/*
 * Pairs a wiki revision's Content text with its ContentHtml text.
 */
namespace JALMEFEN.BulkInsert.SpecialUpgrade.WikiMigration.Models;

internal readonly struct WikiRevisionInfo
{
    public WikiRevisionInfo(string content, string contentHtml)
    {
        Content = content;
        ContentHtml = contentHtml;
    }

    public string Content { get; }

    public string ContentHtml { get; }
}
