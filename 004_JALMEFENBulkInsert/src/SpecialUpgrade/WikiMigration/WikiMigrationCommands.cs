/*
 * Builds database update commands for the wiki HTML migration. One writes HTML into a single
 * revision's ContentHtml, and the other sets a page's IsHtml flag.
 */
using System.Data;
using JALMEFEN.BulkInsert.SpecialUpgrade.WikiMigration.Models;
using JALMEFEN.DbServices.Commands.Data;
using JALMEFEN.DbServices.Commands.Result;
using JALMEFEN.DbServices.Model;
using JALMEFEN.DbServices.QueryObjectModel;

namespace JALMEFEN.BulkInsert.SpecialUpgrade.WikiMigration;

/// <summary>
/// YAQL commands used by the WikiHtmlMigration upgrade steps.
/// </summary>
internal static class WikiMigrationCommands
{
    public static CmdUpdate UpdateRevisionContentHtml(
        WikiPageKey pageKey,
        string language,
        int revisionId,
        string contentHtml)
    {
        // The condition combines the page key with the language and revision id, so only that one
        // revision is updated. The HTML is passed as a Variant constant.
        return new CmdUpdate((YaqlSchemaTable)"WikiRevision", null)
        {
            Condition = pageKey.ToRevisionCondition(language, revisionId)
        }.set("ContentHtml", Yaql.constant(contentHtml, SqlDbType.Variant));
    }

    public static CmdUpdate MarkPageAsHtml(WikiPageKey pageKey)
    {
        // The condition comes from the page key alone and targets the WikiPage row, not its
        // revisions.
        return new CmdUpdate((YaqlSchemaTable)"WikiPage", null)
        {
            Condition = pageKey.ToPageCondition()
        }.set("IsHtml", Yaql.@true);
    }
}
