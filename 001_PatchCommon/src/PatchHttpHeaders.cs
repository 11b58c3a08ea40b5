namespace Patch.Common
{
    public static class PatchHttpHeaders
    {
        /// <summary>
        /// Header name under which a patch checksum is sent over HTTP.
        /// </summary>
        public const string PatchChecksum = "X-Patch-Checksum"; 
    }
}
