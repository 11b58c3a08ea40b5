namespace PatchTool.FilePatches.Base
{
    /// <summary>
    /// Resolves a line where the site's file and the patch differ.
    /// </summary>
    internal interface IMergeConflictResolver
    {
    }
}
