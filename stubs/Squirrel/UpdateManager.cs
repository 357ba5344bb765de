// Stand-in for the Squirrel update framework, which the package registry here does not serve.
// Written from DataTrac's own calls (src/App.xaml.cs, src/MainWindow.xaml.cs), so it has
// only the members the program uses. It does no OS integration: the shortcut and uninstall-entry
// calls are no-ops. The RELEASES file format is described in Releases.cs.

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Squirrel
{
    /// <summary>
    /// Reads RELEASES in an update folder, copies packages to %LocalAppData%\&lt;app&gt;\packages and
    /// unpacks the newest into %LocalAppData%\&lt;app&gt;\app-&lt;version&gt;, where &lt;app&gt; is
    /// the entry assembly's name.
    /// </summary>
    public class UpdateManager : IDisposable
    {
        readonly string releaseFolder;

        /// <summary>Only stores the path; a missing folder fails later, in CheckForUpdate.</summary>
        public UpdateManager(string path)
        {
            releaseFolder = path;
        }

        static Assembly AppAssembly => Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();

        static string RootFolder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppAssembly.GetName().Name);

        static string PackagesFolder => Path.Combine(RootFolder, "packages");

        /// <summary>
        /// Lists the releases newer than the running version. Delta packages are never offered, so
        /// ignoreDeltaUpdates changes nothing.
        /// </summary>
        public Task<UpdateInfo> CheckForUpdate(bool ignoreDeltaUpdates, Action<int> progress)
        {
            return Task.Run(() =>
            {
                progress?.Invoke(0);
                if (string.IsNullOrWhiteSpace(releaseFolder) || !Directory.Exists(releaseFolder))
                    throw new DirectoryNotFoundException("Update folder not found: " + releaseFolder);
                string listPath = Path.Combine(releaseFolder, "RELEASES");
                if (!File.Exists(listPath))
                    throw new FileNotFoundException("Release list not found: " + listPath, listPath);

                List<ReleaseEntry> all = ReleaseEntry.ParseAll(File.ReadAllLines(listPath), listPath)
                    .OrderBy(r => r.SortKey).ToList();
                Version current = ReleaseEntry.Normalize(AppAssembly.GetName().Version);
                var info = new UpdateInfo(all.Where(r => r.SortKey > current).ToList(), all.LastOrDefault());
                progress?.Invoke(100);
                return info;
            });
        }

        /// <summary>Copies the packages into the local packages folder and checks their SHA1.</summary>
        public Task DownloadReleases(IEnumerable<ReleaseEntry> releases, Action<int> progress)
        {
            List<ReleaseEntry> list = releases.ToList();
            return Task.Run(() =>
            {
                Directory.CreateDirectory(PackagesFolder);
                long total = Math.Max(1, list.Sum(r => new FileInfo(Path.Combine(releaseFolder, r.FileName)).Length));
                long done = 0;
                var buffer = new byte[81920];
                foreach (ReleaseEntry release in list)
                {
                    string target = Path.Combine(PackagesFolder, release.FileName);
                    using (Stream input = File.OpenRead(Path.Combine(releaseFolder, release.FileName)))
                    using (Stream output = File.Create(target))
                    {
                        int n;
                        while ((n = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            output.Write(buffer, 0, n);
                            done += n;
                            progress?.Invoke((int)Math.Min(99, done * 100 / total));
                        }
                    }
                    if (Sha1Of(target) != release.Sha1)
                    {
                        File.Delete(target);
                        throw new InvalidDataException("SHA1 mismatch for " + release.FileName);
                    }
                }
                progress?.Invoke(100);
            });
        }

        /// <summary>
        /// Unpacks the newest downloaded release into app-&lt;version&gt; and returns that folder
        /// (null when there is nothing to apply).
        /// </summary>
        public Task<string> ApplyReleases(UpdateInfo info, Action<int> progress)
        {
            return Task.Run(() =>
            {
                ReleaseEntry newest = info.ReleasesToApply.OrderBy(r => r.SortKey).LastOrDefault();
                if (newest == null)
                {
                    progress?.Invoke(100);
                    return null;
                }

                string target = Path.Combine(RootFolder, "app-" + newest.Version);
                using (ZipArchive zip = ZipFile.OpenRead(Path.Combine(PackagesFolder, newest.FileName)))
                {
                    for (int i = 0; i < zip.Entries.Count; i++)
                    {
                        ZipArchiveEntry entry = zip.Entries[i];
                        string path = Path.Combine(target, entry.FullName);
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        if (entry.Name.Length > 0)
                            entry.ExtractToFile(path, true);
                        progress?.Invoke(Math.Min(99, (i + 1) * 100 / zip.Entries.Count));
                    }
                }
                progress?.Invoke(100);
                return target;
            });
        }

        /// <summary>No-op: the stand-in writes nothing to the registry.</summary>
        public Task CreateUninstallerRegistryEntry() => Task.CompletedTask;

        /// <summary>No-op: the stand-in creates no shortcuts.</summary>
        public void CreateShortcutForThisExe()
        {
        }

        /// <summary>No-op: the stand-in removes no shortcuts.</summary>
        public void RemoveShortcutForThisExe()
        {
        }

        /// <summary>
        /// Starts this exe from the newest app-&lt;version&gt; folder that has it, if any, then exits
        /// the process.
        /// </summary>
        public static void RestartApp()
        {
            string exe = Path.GetFileName(AppAssembly.Location);
            string newest = !Directory.Exists(RootFolder) ? null : Directory.GetDirectories(RootFolder, "app-*")
                .Select(d => new { Exe = Path.Combine(d, exe), Ok = Version.TryParse(Path.GetFileName(d).Substring(4), out Version v), Version = v })
                .Where(a => a.Ok && File.Exists(a.Exe))
                .OrderBy(a => ReleaseEntry.Normalize(a.Version))
                .LastOrDefault()?.Exe;
            if (newest != null)
                Process.Start(newest);
            Environment.Exit(0);
        }

        /// <summary>Nothing to release: no handles stay open between calls.</summary>
        public void Dispose()
        {
        }

        static string Sha1Of(string path)
        {
            using (SHA1 sha1 = SHA1.Create())
            using (Stream stream = File.OpenRead(path))
            {
                return BitConverter.ToString(sha1.ComputeHash(stream)).Replace("-", "");
            }
        }
    }

    public static class SquirrelAwareApp
    {
        /// <summary>
        /// Reads the first argument the program was started with. "--squirrel-install",
        /// "--squirrel-updated" and "--squirrel-uninstall" (each followed by a version, passed as
        /// null if missing or unreadable) call the matching action and then exit the process, as an
        /// install hook does. "--squirrel-firstrun" calls onFirstRun and returns; anything else
        /// just returns.
        /// </summary>
        public static void HandleEvents(Action<Version> onInitialInstall = null, Action<Version> onAppUpdate = null,
            Action<Version> onAppUninstall = null, Action onFirstRun = null)
        {
            string[] args = Environment.GetCommandLineArgs();
            string flag = args.Length > 1 ? args[1] : "";
            if (flag == "--squirrel-firstrun")
            {
                onFirstRun?.Invoke();
                return;
            }

            var hooks = new Dictionary<string, Action<Version>>
            {
                ["--squirrel-install"] = onInitialInstall,
                ["--squirrel-updated"] = onAppUpdate,
                ["--squirrel-uninstall"] = onAppUninstall,
            };
            if (!hooks.TryGetValue(flag, out Action<Version> hook))
                return;

            try
            {
                hook?.Invoke(args.Length > 2 && Version.TryParse(args[2], out Version v) ? v : null);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("{0} hook failed: {1}", flag, e.Message);
                Environment.Exit(1);
            }
            Environment.Exit(0);
        }
    }
}
