/*
 * Patches by overwriting the source file with the patch file; the common ancestor argument is
 * ignored.
 */
using System.IO;

namespace PatchTool.FilePatches.Base
{
    internal class DefaultFilePatcher : IFilePatcher
    {
        public void PatchFile(string sourceFilePath, string commonAncestorFilePath, string patchFilePath)
        {
            File.Copy(patchFilePath, sourceFilePath, true);
        }
    }
}
