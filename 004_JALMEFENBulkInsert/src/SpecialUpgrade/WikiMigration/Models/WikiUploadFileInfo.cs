/*
 * Identifies an uploaded wiki file by its id and name.
 */
using System;

namespace JALMEFEN.BulkInsert.SpecialUpgrade.WikiMigration.Models;

internal readonly struct WikiUploadFileInfo
{
    public WikiUploadFileInfo(Guid fileId, string name)
    {
        FileId = fileId;
        Name = name;
    }

    public Guid FileId { get; }

    public string Name { get; }
}
