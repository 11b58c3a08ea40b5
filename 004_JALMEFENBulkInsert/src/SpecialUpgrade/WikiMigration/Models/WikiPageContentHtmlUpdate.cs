/*
 * Groups the HTML updates for one wiki page: the page key, the per-revision content writes, and
 * whether the page itself should be flagged as HTML.
 */
using System.Collections.Generic;

namespace JALMEFEN.BulkInsert.SpecialUpgrade.WikiMigration.Models;

internal readonly struct WikiPageContentHtmlUpdate
{
    public WikiPageContentHtmlUpdate(WikiPageKey pageKey, IReadOnlyList<WikiRevisionContentHtmlUpdate> revisions, bool markPageAsHtml)
    {
        PageKey = pageKey;
        Revisions = revisions;
        MarkPageAsHtml = markPageAsHtml;
    }

    public WikiPageKey PageKey { get; }

    public IReadOnlyList<WikiRevisionContentHtmlUpdate> Revisions { get; }

    public bool MarkPageAsHtml { get; }
}
