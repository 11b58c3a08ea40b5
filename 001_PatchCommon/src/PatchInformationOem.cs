namespace Patch.Common
{
    /// <summary>
    /// Carries the optional OEM branding shown in place of the standard version and patch number.
    /// </summary>
    public class PatchInformationOem
    {
        /// <summary>
        /// If this patch represents an OEM embedded within <see cref="OemDisplayVersion"/> the property may be used to properly display the OEM product information. 
        /// </summary>
        public string OemComponentName { get; set; }

        /// <summary>
        /// If this patch represents an OEM version of <see cref="PatchInformation.DisplayVersion"/> the property may be used to properly display the OEM product information. 
        /// </summary>
        public string OemDisplayVersion { get; set; }

        /// <summary>
        /// If this patch represents an OEM version of <see cref="PatchInformation.PatchNumber"/> the property may be used to properly display the OEM product information.
        /// </summary>
        public string OemPatchNumber { get; set; }

        /// <summary>
        /// Gets a boolean value indicating whether this patch was built for a OEM. 
        /// </summary>
        public bool IsOemPatch => !string.IsNullOrWhiteSpace(OemComponentName)
            || !string.IsNullOrWhiteSpace(OemPatchNumber)
            || !string.IsNullOrWhiteSpace(OemDisplayVersion);
    }
}
