/*
 * Holds one file's patch record: its database ids, the owning patch, and the checksums before and
 * after the patch. Equality compares all seven scalar fields, including inherited Name,
 * RelativePath and HasChangedSinceLastPatch. Patch is left out.
 */
using System;

namespace Patch.Common
{
    public sealed class PatchFile : PatchFileBase, IEquatable<PatchFile>
    {
        public long Id { get; set; }

        public int PatchId { get; set; }

        public string OldChecksum { get; set; }

        public string SourceChecksum { get; set; }

        public PatchInformation Patch { get; set; }

        public bool Equals(PatchFile other)
        {
            if (other == null)
            {
                return false;
            }

            return Id == other.Id && PatchId == other.PatchId && Name == other.Name
                   && RelativePath == other.RelativePath && HasChangedSinceLastPatch == other.HasChangedSinceLastPatch
                   && OldChecksum == other.OldChecksum && SourceChecksum == other.SourceChecksum;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as PatchFile);
        }

        public override int GetHashCode()
        {
            // Built from the same fields as Equals, so equal records hash alike.
            return (Id, PatchId, Name, RelativePath, HasChangedSinceLastPatch,
                OldChecksum, SourceChecksum).GetHashCode();
        }
    }
}
