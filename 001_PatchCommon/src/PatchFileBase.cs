/*
 * Holds the file data that all patch files share. Two instances are equal when Name and
 * RelativePath match; HasChangedSinceLastPatch is ignored.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Patch.Common
{
    [DebuggerDisplay("{RelativePath}")]
    public class PatchFileBase : IEquatable<PatchFileBase>
    {
        public string Name { get; set; }

        public string RelativePath { get; set; }

        public bool HasChangedSinceLastPatch { get; set; }

        /// <summary>
        /// Taken from Name, for example ".tgz" for "app.tgz".
        /// </summary>
        public string Extension => Path.GetExtension(Name);

        public override bool Equals(object obj)
        {
            return Equals(obj as PatchFileBase);
        }

        public bool Equals(PatchFileBase other)
        {
            return other != null && Name == other.Name && RelativePath == other.RelativePath;
        }

        public override int GetHashCode()
        {
            // Hashes only Name. Objects that are equal always share a Name, so their hashes match.
            return 539060726 + EqualityComparer<string>.Default.GetHashCode(Name);
        }
    }
}
