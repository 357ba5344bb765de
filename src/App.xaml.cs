/*
 * Hooks Squirrel install events into WPF startup: shortcuts are created on install and update and
 * removed on uninstall, and on first run a bundled driver chooser is launched elevated and
 * awaited.
 */
using Squirrel;
using System;
using System.Diagnostics;
using System.Windows;

namespace DataTrac
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private void OnFirstRun()
        {
            // Any failure to launch, such as a declined elevation prompt, is swallowed so startup
            // continues.
            try
            {
                using (Process p = new Process())
                {
                    p.StartInfo = new ProcessStartInfo
                    {
                        FileName = "BLED112-Signed-Win-Drv\\windrv\\dp-chooser.exe",
                        Verb = "runas",
                        UseShellExecute = true
                    };
                    p.Start();
                    // Blocks startup until the chooser exits.
                    p.WaitForExit();
                }
            }
            catch (Exception) { }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            using (var mgr = new UpdateManager(DataTrac.Properties.Settings.Default.UpdateCheckPath))
            {
                // The update manager lives only for this call, and its source path comes from
                // application settings.
                SquirrelAwareApp.HandleEvents(
                    onInitialInstall: v => mgr.CreateShortcutForThisExe(),
                    onAppUpdate: v => mgr.CreateShortcutForThisExe(),
                    onAppUninstall: v => mgr.RemoveShortcutForThisExe(),
                    onFirstRun: OnFirstRun);
            }
        }
    }

    public class ConnectFailedException : Exception { }
    public class PumpBusyException : Exception { }
}
