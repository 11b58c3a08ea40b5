/*
 * Parses a dotted version string into a Version plus flags and parts derived from its second and
 * third components. For "5.193.0", Minor is "193" and UpdateVersion is 93. Because Minor contains
 * "93" and starts with '1', dig becomes '2' and IsBeta is set, so Major is "52".
 */
using System;

namespace JALMEFEN.BulkInsert.Installer
{
    public class ValrirexVersion
    {
        public Version Version { get; set; }
        public string Major { get; set; }
        public string Minor { get; set; }
        public int UpdateVersion { get; set; }
        public string Full { get; set; }
        public bool IsBeta { get; set; }
        public bool IsPreview { get; set; }
        public bool IsSpecial { get; set; }
        public int SpecilUpdateVersion { get; set; }

        public ValrirexVersion(string version)
        {
            Version = new Version(version);
            var versionElements = version.Split('.');
            Full = version;
            Minor = versionElements[1];
            // A multi-digit second part loses its first digit ("193" gives 93); a single digit is
            // used as it is.
            if (versionElements[1].Length > 1)
            {
                UpdateVersion = Convert.ToInt32(versionElements[1].Substring(1));
            }
            else
            {
                UpdateVersion = Convert.ToInt32(versionElements[1]);
            }
            var dig = Minor[0];
            if (Minor.Contains("91") || Minor.Contains("92") || Minor.Contains("93"))
            {
                // These checks read Minor, not dig, so '0' becomes '1' and '1' becomes '2' without
                // stepping twice.
                if (Minor[0] == '0')
                {
                    dig = '1';
                }
                if (Minor[0] == '1')
                {
                    dig = '2';
                }
                if (Minor.Contains("93"))
                {
                    IsBeta = true;
                }
                else
                {
                    IsPreview = true;
                }
            }
            if (Minor.Contains("50"))
            {
                IsSpecial = true;
                // For "5.150.1234", SpecilUpdateVersion takes the first two digits and is 12; this
                // branch needs a third component.
                if (versionElements[2].Length > 1)
                {
                    SpecilUpdateVersion = Convert.ToInt32(versionElements[2].Substring(0, 2));
                }
                else
                {
                    SpecilUpdateVersion = Convert.ToInt32(versionElements[2]);
                }
            }
            // A string plus a char concatenates, so "5" and '2' give "52".
            Major = versionElements[0] + dig;
        }
    }
}
