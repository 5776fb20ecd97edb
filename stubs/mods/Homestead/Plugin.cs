// Stand-in for the Homestead mod 1.3.7: zone blueprints kept in a folder that a file watcher follows.
using System;
using System.IO;
using BepInEx;

namespace Homestead
{
    [BepInPlugin("sighsorry.Homestead", "Homestead", "1.3.7")]
    public class HomesteadPlugin : BaseUnityPlugin
    {
        private void Update() { ZoneBlueprintDirectoryWatcher.Ensure(); }
    }

    public static class ZoneBlueprintDirectoryWatcher
    {
        private static FileSystemWatcher _watcher;
        private static bool _watcherFaulted;

        /// <summary>Watches the blueprint folder, anew when the watcher is missing, failed or lost its folder.</summary>
        public static void Ensure()
        {
            if (_watcher != null && !_watcherFaulted && Directory.Exists(_watcher.Path)) return;
            Reset();
            try
            {
                string folder = Directory.CreateDirectory(Path.Combine(Paths.ConfigPath, "Homestead", "Blueprints")).FullName;
                _watcher = new FileSystemWatcher(folder, "*.blueprint");
                _watcher.Error += (sender, e) => _watcherFaulted = true;
                _watcher.EnableRaisingEvents = true;
            }
            catch (Exception) { _watcherFaulted = true; }
        }

        public static void Reset()
        {
            if (_watcher != null) _watcher.Dispose();
            _watcher = null;
            _watcherFaulted = false;
        }
    }
}
