/*
 * Upgrade step that yields database commands to fill in the ContentHtml of wiki revisions
 * converted from markup. Nothing is read until the result is enumerated. When enabled, the step
 * loads pages, wiki names, files, page languages and extension icons, and passes them to
 * WikiMarkupToHtmlConverter with a callback that loads each revision on demand. Each update
 * becomes one command per revision, followed by an optional command that marks the page as HTML.
 */
using System;
using System.Collections.Generic;
using JALMEFEN.BulkInsert.SpecialUpgrade.WikiMigration.Models;
using JALMEFEN.Common;
using JALMEFEN.DbServices.Commands;
using JALMEFEN.DbServices.Points;
using JALMEFEN.DbServices.Points.DbmsBase;

namespace JALMEFEN.BulkInsert.SpecialUpgrade.WikiMigration
{
    [PXInternalUseOnly]
    public static class WikiMarkupToHtmlUpgradeStep
    {
        public static IEnumerable<CommandBase> ConvertWikiMarkupToHtml(PointDbmsBase point, ExecutionContext context)
        {
            // The cache is cleared here, at call time, because Convert is an iterator whose body
            // runs only once the result is enumerated.
            point.SchemaReader.ClearCache();
            return Convert(point, context);
        }

        private static IEnumerable<CommandBase> Convert(PointDbmsBase point, ExecutionContext context)
        {
            // A null context, or a flag that is not true, produces no commands.
            if (context?.ConvertWikiToHtml != true)
            {
                yield break;
            }

            // If no revision lacks HTML, the step ends before reading any lookup tables.
            if (!WikiMarkupToHtmlReader.HasRevisionsMissingContentHtml(point))
            {
                yield break;
            }

            (Dictionary<string, WikiPageKey> pageNames, Dictionary<WikiPageKey, WikiPageInfo> pages) = WikiMarkupToHtmlReader.ReadPages(point);
            // ReadWikis runs after ReadPages because it needs the page map.
            Dictionary<string, WikiPageKey> wikiNames = WikiMarkupToHtmlReader.ReadWikis(point, pages);
            Dictionary<WikiFileKey, WikiUploadFileInfo> filesById = WikiMarkupToHtmlReader.ReadFiles(point, out Dictionary<string, WikiUploadFileInfo> filesByName);
            WikiMarkupToHtmlLookups lookups = new WikiMarkupToHtmlLookups(
                pages,
                pageNames,
                wikiNames,
                filesById,
                filesByName);
            List<WikiPageLanguageInfo> pageLanguages = WikiMarkupToHtmlReader.ReadPageLanguages(point);
            Dictionary<int, Dictionary<string, string>> extensionImages = WikiMarkupToHtmlReader.ReadExtensionImages(point);

            foreach (WikiPageContentHtmlUpdate update in WikiMarkupToHtmlConverter.Convert(
                context,
                lookups,
                pageLanguages,
                extensionImages,
                (pageLanguage, revisionId) => WikiMarkupToHtmlReader.ReadRevision(point, pageLanguage.PageKey, pageLanguage.Language, revisionId),
                validate: false))
            {
                foreach (WikiRevisionContentHtmlUpdate revisionUpdate in update.Revisions)
                {
                    yield return WikiMigrationCommands.UpdateRevisionContentHtml(
                        revisionUpdate.PageKey,
                        revisionUpdate.Language,
                        revisionUpdate.RevisionId,
                        revisionUpdate.ContentHtml);
                }

                // The mark-as-HTML command is yielded after the page's revision updates.
                if (update.MarkPageAsHtml)
                {
                    yield return WikiMigrationCommands.MarkPageAsHtml(update.PageKey);
                }
            }
        }
    }
}
