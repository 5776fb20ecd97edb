// Stand-in for the TouchGrass mod 1.0.7: its settings file, read again when it changes.
using System.IO;
using BepInEx;

namespace TouchGrass
{
    [BepInPlugin("sighsorry.TouchGrass", "TouchGrass", "1.0.7")]
    public class TouchGrassPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            Config.Bind("General", "Grass Density", 1f, "How much grass grows.");
        }

        /// <summary>The watcher of the settings file calls this when the file changed.</summary>
        public void ReadConfigValues(object sender, FileSystemEventArgs e)
        {
            Config.Reload();
            PersistConfig(true);
        }

        /// <summary>Writes the settings to the file; reload is true when they were just read from it.</summary>
        public void PersistConfig(bool reload)
        {
            Config.Save();
        }
    }
}
