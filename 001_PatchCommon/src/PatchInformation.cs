using System;
using System.Collections.Generic;

namespace Patch.Common
{
    /// <summary>
    /// Describes one patch and its files. The OEM display fields come from the base class.
    /// </summary>
    public class PatchInformation : PatchInformationOem
    {
        public int Id { get; set; }

        public string CompatibleVersion { get; set; }

        public bool Critical { get; set; }

        public string DisplayVersion { get; set; }

        public DateTime ActivationDate { get; set; }

        public bool Active { get; set; }

        public string ArchiveName { get; set; }

        /// <summary>
        /// Holds a checksum text for comparison, not a computed value.
        /// </summary>
        public string CheckSum { get; set; }

        public bool HasDatabasePatch { get; set; }

        public bool HasSourceFiles { get; set; }

        public string PatchNumber { get; set; }

        public string PatchNotes { get; set; }

        /// <summary>
        /// Gets or sets the patch server URL. 
        /// It is used to override the client's configured service url which is used to determine where to send autoupdate insatllation reporting data.
        /// Theoretically this property is ncesssary if we ever get to a scenario in which we won't know where the SDI is running (e.g. platform migrations).
        /// </summary>
        public string ServerUrl { get; set; }

        public List<PatchFile> Files { get; set; }

        public PatchInformation()
        {
            // Files starts as an empty list, so a new instance can be filled without a null check.
            Files = new List<PatchFile>();
        }
    }
}
