/*
 * Holds the read-only details of one wiki page. CompanyId and PageId are read through Key rather
 * than stored, so they always agree with it. WikiId and ArticleType may be null.
 */
using System;

namespace JALMEFEN.BulkInsert.SpecialUpgrade.WikiMigration.Models;

internal readonly struct WikiPageInfo
{
    public WikiPageInfo(WikiPageKey key, Guid? wikiId, string name, int statusId, int? articleType, bool isHtml)
    {
        Key = key;
        WikiId = wikiId;
        Name = name;
        StatusId = statusId;
        ArticleType = articleType;
        IsHtml = isHtml;
    }

    public WikiPageKey Key { get; }

    public int CompanyId => Key.CompanyId;

    public Guid PageId => Key.PageId;

    public Guid? WikiId { get; }

    public string Name { get; }

    public int StatusId { get; }

    public int? ArticleType { get; }

    public bool IsHtml { get; }
}
