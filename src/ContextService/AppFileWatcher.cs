using System;
using System.IO;

namespace ContextService
{
    /// <summary>
    /// Watches the installed app packages for the client application's folder. One watch at a
    /// time: adding an install watch ends the uninstall watch and the other way round.
    /// </summary>
    internal class AppFileWatcher
    {
        private static readonly string appPackageRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WindowsApps");
        private FileSystemWatcher watcher;

        /// <summary>
        /// App package folders are named after the package, then its version and publisher.
        /// </summary>
        internal bool AppPackageFolderExists(string appName)
        {
            return Directory.Exists(appPackageRoot) && Directory.GetDirectories(appPackageRoot, appName + "*").Length > 0;
        }

        internal void AddAppInstallWatcher(FileSystemEventHandler handler)
        {
            Watch(handler, true);
        }

        internal void AddAppUninstallWatcher(FileSystemEventHandler handler)
        {
            Watch(handler, false);
        }

        private void Watch(FileSystemEventHandler handler, bool install)
        {
            watcher?.Dispose();
            Directory.CreateDirectory(appPackageRoot);
            watcher = new FileSystemWatcher(appPackageRoot, Settings.features.appFeatures.AppName + "*")
            {
                NotifyFilter = NotifyFilters.DirectoryName
            };
            if (install)
            {
                watcher.Created += handler;
            }
            else
            {
                watcher.Deleted += handler;
            }
            watcher.EnableRaisingEvents = true;
        }
    }
}
