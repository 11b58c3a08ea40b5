/*
 * Gates a database upgrade by comparing the database's version string with the installer's, both
 * parsed through ValrirexVersion. IsAllowToUpgrade either returns true or throws an exception of
 * the caller's chosen type, built from one of the two message templates, so callers receive the
 * failure as an exception type they already handle. IsNotStandardKnownVersion separately reports
 * whether a version is newer than a listed version with the same major number.
 */
using System;
using System.Collections.Generic;

namespace JALMEFEN.BulkInsert
{
    namespace Installer
    {
        public class InstallationCommon
        {
            /// <summary>
            /// Composite format template: {0} receives the database version and {1} the derived
            /// minimum version text built in IsAllowToUpgrade.
            /// </summary>
            public static readonly string DBVersMinimum = "It's necessary to update '{0}' database to the minimum required version ({1}), before updating to the current version.";
            public static readonly string DBVersionLowerThanKnownVersion = "Upgrade process has been interrupted. The database cannot be upgraded because your current build ({0}) is incompatible with the build ({1}) you want to install. Wait for the next update package that will be compatible with your current build.";

            /// <summary>
            /// Checking if database version is compatible with installation version
            /// </summary>
            /// <typeparam name="T">Exception type</typeparam>
            /// <param name="currentPrintVersion">Database version ex:21.101.0011</param>
            /// <param name="installerPrintVersion">installation version ex:21.101.0001</param>
            public static bool IsAllowToUpgrade<T>(string currentPrintVersion, string installerPrintVersion, List<string> KnownVersions) where T : Exception
            {
                // Only the database version is checked for null or empty; the installer version
                // goes straight to ValrirexVersion.
                if (string.IsNullOrEmpty(currentPrintVersion))
                {
                    // T is created through Activator with a single string argument, so T needs a
                    // public constructor taking one string; otherwise Activator throws
                    // MissingMethodException instead of raising this message.
                    throw Activator.CreateInstance(typeof(T), "The database version cannot be empty.") as T;
                }

                ValrirexVersion currentVersion = new ValrirexVersion(currentPrintVersion);
                ValrirexVersion installerVersion = new ValrirexVersion(installerPrintVersion);

                string message20001 = string.Format(DBVersionLowerThanKnownVersion, currentPrintVersion, installerPrintVersion);
                // A database that is already ahead of the installer cannot be upgraded by it;
                // equal versions pass this check.
                if (currentVersion.Version > installerVersion.Version)
                {
                    throw Activator.CreateInstance(typeof(T), message20001) as T;
                }

                if (currentVersion.IsPreview && !installerVersion.IsPreview && !installerVersion.IsBeta)
                {
                    // The suggested minimum drops the last dot-separated part, rewrites "91" and
                    // "92" to "93" and appends ".****"; for example 21.91.0011 gives 21.93.****.
                    // Replace acts on every occurrence in the remaining text, not only on one
                    // part.
                    var message20002 = string.Format(DBVersMinimum, currentPrintVersion, currentPrintVersion.Substring(0, currentPrintVersion.LastIndexOf(".")).Replace("91", "93").Replace("92", "93") + ".****");
                    throw Activator.CreateInstance(typeof(T), message20002) as T;
                }

                return true;
            }

            /// <summary>
            /// Returns true when version parses and at least one entry in KnownVersions has the
            /// same Major and a lower Version; text that System.Version rejects gives false before
            /// the list is read, and an empty list also gives false.
            /// </summary>
            public static bool IsNotStandardKnownVersion(string version, List<string> KnownVersions)
            {
                // Guards the ValrirexVersion constructor below against text System.Version cannot
                // parse.
                if (!Version.TryParse(version, out _))
                {
                    return false;
                }

                ValrirexVersion parsedVersion = new ValrirexVersion(version);

                foreach (string ver in KnownVersions)
                {
                    ValrirexVersion knownVer = new ValrirexVersion(ver);

                    // The first qualifying entry ends the search; every entry is parsed through
                    // ValrirexVersion on the way, so the list must hold parsable version text.
                    if (parsedVersion.Major == knownVer.Major && parsedVersion.Version > knownVer.Version)
                    {
                        return true;
                    }
                }

                return false;
            }


        }
    }
}
