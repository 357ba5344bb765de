// Stand-in for the Squirrel update framework, which the package registry here does not serve.
// Written from DataTrac's own calls (src/App.xaml.cs, src/MainWindow.xaml.cs), so it has
// only the members the program uses.
//
// RELEASES format: a plain text file named RELEASES in the update folder, one release per line:
//     <sha1> <file name> <size in bytes>
// separated by spaces or tabs, e.g.
//     3F786850E387550FDAB836ED7E6DC881DE23001B DataTrac-1.2.3-full.nupkg 1048576
// The file name is <id>-<version>[-full].nupkg, with a version of 2 to 4 numeric parts, and
// names a zip file beside RELEASES. Lines for <id>-<version>-delta.nupkg are skipped, as this
// stand-in only applies full packages. Blank lines and lines starting with '#' are ignored; any
// other malformed line is an InvalidDataException. The size is unused; DownloadReleases checks
// the SHA1 of each copied file. Versions compare with missing parts as 0 (1.2 = 1.2.0.0).
// ApplyReleases unpacks the zip as it is into app-<version>.

using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Squirrel
{
    /// <summary>One release listed in the RELEASES file.</summary>
    public class ReleaseEntry
    {
        static readonly Regex NamePattern = new Regex(
            @"^.+?-(?<version>\d+(\.\d+){1,3})(?<kind>-full|-delta)?\.nupkg$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        ReleaseEntry(string sha1, string fileName, Version version)
        {
            Sha1 = sha1;
            FileName = fileName;
            Version = version;
            SortKey = Normalize(version);
        }

        /// <summary>The version from the package file name; ToString gives e.g. "1.2.3".</summary>
        public Version Version { get; }

        internal string Sha1 { get; }
        internal string FileName { get; }

        /// <summary>The version with missing parts set to 0, so 1.2.3 equals 1.2.3.0.</summary>
        internal Version SortKey { get; }

        internal static Version Normalize(Version v)
        {
            return new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
        }

        /// <summary>Parses the lines of a RELEASES file into its full-package entries.</summary>
        internal static List<ReleaseEntry> ParseAll(string[] lines, string source)
        {
            var entries = new List<ReleaseEntry>();
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;

                string[] parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                Match name = parts.Length == 3 ? NamePattern.Match(parts[1]) : Match.Empty;
                if (!name.Success)
                {
                    throw new InvalidDataException(string.Format(
                        "{0}, line {1}: expected '<sha1> <id>-<version>[-full].nupkg <size>'", source, i + 1));
                }

                if (!name.Groups["kind"].Value.Equals("-delta", StringComparison.OrdinalIgnoreCase))
                    entries.Add(new ReleaseEntry(parts[0].ToUpperInvariant(), parts[1], Version.Parse(name.Groups["version"].Value)));
            }
            return entries;
        }
    }

    /// <summary>The result of UpdateManager.CheckForUpdate.</summary>
    public class UpdateInfo
    {
        internal UpdateInfo(List<ReleaseEntry> releasesToApply, ReleaseEntry futureReleaseEntry)
        {
            ReleasesToApply = releasesToApply;
            FutureReleaseEntry = futureReleaseEntry;
        }

        /// <summary>The listed releases newer than the running version, oldest first.</summary>
        public List<ReleaseEntry> ReleasesToApply { get; }

        /// <summary>The newest listed release (null if RELEASES lists none).</summary>
        public ReleaseEntry FutureReleaseEntry { get; }
    }
}
