namespace PatchTool.FilePatches.Base
{
    /// <summary>
    /// Applies one patched file to its copy in the site.
    /// </summary>
    internal interface IFilePatcher
    {
    }
}
