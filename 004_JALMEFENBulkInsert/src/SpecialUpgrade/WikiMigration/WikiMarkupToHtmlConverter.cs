/*
 * Converts wiki page-language revisions from wiki markup to HTML and yields at most one update per
 * page. Convert first filters the page-language rows through CollectPageLanguagesToConvert, which
 * drops missing, deleted and deleted-items pages, and system-company pages unless they are
 * allowed. It then groups the rows by page and builds parser settings from that company's
 * extension icons. For each language, the last published revision (when it differs) and the last
 * revision are read through the caller's revisionReader and rendered by TryGetContentHtml. If any
 * language of a page fails, the page yields nothing, and each failure is reported through the
 * context's EventsObserver.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JALMEFEN.BulkInsert.SpecialUpgrade.WikiMigration.Models;
using JALMEFEN.Data;
using JALMEFEN.Data.Wiki.Parser;
using JALMEFEN.DbServices.Points;

namespace JALMEFEN.BulkInsert.SpecialUpgrade.WikiMigration;

internal static class WikiMarkupToHtmlConverter
{
    /// <summary>
    /// Raw values compared against WikiPageInfo fields in ShouldProcessPage.
    /// </summary>
    private const int WikiPageStatusDeleted = 4;
    private const int WikiArticleTypeDeletedItems = 1;
    private const int CompanyIdSystem = 1;

    /// <summary>
    /// This is an iterator, so nothing is read or parsed until the caller enumerates it, and
    /// enumerating it again repeats all the work.
    /// </summary>
    public static IEnumerable<WikiPageContentHtmlUpdate> Convert(
        ExecutionContext context,
        WikiMarkupToHtmlLookups lookups,
        List<WikiPageLanguageInfo> pageLanguages,
        IReadOnlyDictionary<int, Dictionary<string, string>> extensionImages,
        Func<WikiPageLanguageInfo, int, WikiRevisionInfo?> revisionReader,
        bool convertSystemArticles)
    {
        var pageLanguageCandidates = CollectPageLanguagesToConvert(context, lookups.Pages, pageLanguages, convertSystemArticles);

        // All languages of one page are handled together, so the page is either yielded or skipped
        // as a unit.
        foreach (var pageGroup in pageLanguageCandidates.GroupBy(item => item.Page.Key))
        {
            var page = pageGroup.First().Page;
            // A company with no extension-icon entry gets an empty case-insensitive map, so its
            // parser settings can still be built.
            var pageExtensionImages = extensionImages.TryGetValue(page.CompanyId, out var images)
                ? images
                : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var parserSettings = WikiMarkupToHtmlSettings.Create(pageExtensionImages);
            // A factory rather than one instance: TryGetContentHtml calls it for every parse, so
            // each revision gets a fresh resolver.
            Func<WikiMarkupToHtmlLinkResolver> parserContextFactory = () => new WikiMarkupToHtmlLinkResolver(page, lookups, parserSettings);

            var revisions = new List<WikiRevisionContentHtmlUpdate>();
            // All stops at the first failing language, so later languages are not tried, and
            // revisions already collected for earlier languages are dropped with the page.
            if (pageGroup.All(item => TryAddPageLanguageRevisionContentHtml(context, page, item.PageLanguage, parserContextFactory, revisionReader, revisions)))
            {
                bool markPageAsHtml = !page.IsHtml;
                // A page that is already HTML and has nothing to fill yields nothing; a markup
                // page yields even with no revisions, so it still gets flagged as HTML.
                if (revisions.Count > 0 || markPageAsHtml)
                {
                    yield return new WikiPageContentHtmlUpdate(page.Key, revisions, markPageAsHtml);
                }
            }
        }
    }

    private static List<(WikiPageInfo Page, WikiPageLanguageInfo PageLanguage)> CollectPageLanguagesToConvert(
        ExecutionContext context,
        IReadOnlyDictionary<WikiPageKey, WikiPageInfo> pages,
        List<WikiPageLanguageInfo> pageLanguages,
        bool convertSystemArticles)
    {
        var pageLanguageCandidates = new List<(WikiPageInfo Page, WikiPageLanguageInfo PageLanguage)>();
        foreach (var pageLanguageGroup in pageLanguages.GroupBy(pageLanguage => pageLanguage.PageKey))
        {
            // A page-language group whose page key is absent from the lookups is warned about once
            // and all its languages are skipped.
            if (!pages.TryGetValue(pageLanguageGroup.Key, out WikiPageInfo page))
            {
                context.EventsObserver.Warning(new Exception($"Couldn't find WikiPage with key: {pageLanguageGroup.Key}"));
                continue;
            }

            if (!ShouldProcessPage(page, convertSystemArticles))
            {
                continue;
            }

            pageLanguageCandidates.AddRange(pageLanguageGroup.Select(pageLanguage => (page, pageLanguage)));
        }

        return pageLanguageCandidates;
    }

    /// <summary>
    /// A null ArticleType counts as 0, so it passes the deleted-items check. System-company pages
    /// pass only when convertSystemArticles is true.
    /// </summary>
    private static bool ShouldProcessPage(WikiPageInfo page, bool convertSystemArticles)
        => page.StatusId != WikiPageStatusDeleted
           && page.ArticleType.GetValueOrDefault() != WikiArticleTypeDeletedItems
           && (page.CompanyId != CompanyIdSystem || convertSystemArticles);

    private static bool TryAddPageLanguageRevisionContentHtml(
        ExecutionContext context,
        WikiPageInfo page,
        WikiPageLanguageInfo pageLanguage,
        Func<WikiMarkupToHtmlLinkResolver> parserContextFactory,
        Func<WikiPageLanguageInfo, int, WikiRevisionInfo?> revisionReader,
        List<WikiRevisionContentHtmlUpdate> revisions)
    {
        // An empty language or a non-positive LastRevisionId makes the whole page fail, not just
        // this language.
        if (string.IsNullOrEmpty(pageLanguage.Language) || pageLanguage.LastRevisionId <= 0)
        {
            context.EventsObserver.Warning(new Exception($"Skipping article {pageLanguage.PageKey} as it has invalid language or revisionId"));
            return false;
        }

        // A published id beyond the last revision is treated as inconsistent data.
        if (pageLanguage.LastPublishedId > pageLanguage.LastRevisionId)
        {
            context.EventsObserver.Warning(new Exception($"Skipping article {pageLanguage.PageKey} as it has invalid published revisionId"));
            return false;
        }

        // The published revision is converted first, and only when it exists and differs from the
        // last one. Example: published 3, last 5 converts 3 then 5; 5 and 5 converts only 5; a
        // published id of 0 converts only the last revision.
        if (pageLanguage.LastPublishedId > 0
            && pageLanguage.LastPublishedId != pageLanguage.LastRevisionId
            && !TryAddRevisionContentHtml(context, page, pageLanguage, pageLanguage.LastPublishedId, parserContextFactory, revisionReader, revisions))
        {
            return false;
        }

        return TryAddRevisionContentHtml(context, page, pageLanguage, pageLanguage.LastRevisionId, parserContextFactory, revisionReader, revisions);
    }

    private static bool TryAddRevisionContentHtml(
        ExecutionContext context,
        WikiPageInfo page,
        WikiPageLanguageInfo pageLanguage,
        int revisionId,
        Func<WikiMarkupToHtmlLinkResolver> parserContextFactory,
        Func<WikiPageLanguageInfo, int, WikiRevisionInfo?> revisionReader,
        List<WikiRevisionContentHtmlUpdate> revisions)
    {
        // A null result from revisionReader counts as a failure for the page.
        WikiRevisionInfo? revision = revisionReader(pageLanguage, revisionId);
        if (revision == null)
        {
            context.EventsObserver.Warning(new Exception($"Skipping article {pageLanguage.PageKey.PageId} as no revision found"));
            return false;
        }

        if (!TryGetContentHtml(context, page, pageLanguage, revisionId, revision.Value, parserContextFactory, out string contentHtml))
        {
            return false;
        }

        // A null contentHtml is a success with nothing to write; this happens for HTML pages whose
        // ContentHtml is already filled.
        if (contentHtml != null)
        {
            revisions.Add(new WikiRevisionContentHtmlUpdate(pageLanguage.PageKey, pageLanguage.Language, revisionId, contentHtml));
        }
        return true;
    }

    private static bool TryGetContentHtml(
        ExecutionContext context,
        WikiPageInfo page,
        WikiPageLanguageInfo pageLanguage,
        int revisionId,
        WikiRevisionInfo revision,
        Func<WikiMarkupToHtmlLinkResolver> parserContextFactory,
        out string contentHtml)
    {
        // HTML pages are not parsed. Their Content is copied into ContentHtml only when
        // ContentHtml is empty; otherwise null is returned so the revision is left unchanged.
        if (page.IsHtml)
        {
            contentHtml = string.IsNullOrEmpty(revision.ContentHtml) ? revision.Content ?? string.Empty : null;
            return true;
        }

        try
        {
            // A null parser result becomes an empty string before the link URLs are normalized.
            string rendered = PXWikiParser.Parse(revision.Content ?? string.Empty, parserContextFactory()) ?? string.Empty;
            contentHtml = WikiMarkupToHtmlUrlNormalizer.NormalizeHtmlLinks(rendered);
            return true;
        }
        catch (Exception parseEx)
        {
            // Any exception from parsing or normalizing turns into a warning that names the page,
            // language and revision, and it fails the whole page.
            context.EventsObserver.Warning(new Exception(
                $"Failed to convert wiki page {page.PageId}, language '{pageLanguage.Language}', revision {revisionId} to HTML.",
                parseEx));
            contentHtml = null;
            return false;
        }
    }
}
