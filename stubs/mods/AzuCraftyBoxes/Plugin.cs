// Stand-in for the AzuCraftyBoxes mod 1.8.28: its container range setting and its settings file, read again when it changes.
using System.IO;
using BepInEx;
using BepInEx.Configuration;

namespace AzuCraftyBoxes
{
    [BepInPlugin("Azumatt.AzuCraftyBoxes", "AzuCraftyBoxes", "1.8.28")]
    public class AzuCraftyBoxesPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            Config.Bind("2 - CraftyBoxes", "Container Range", 20f, new ConfigDescription("Range of the containers that crafting takes from.", new AcceptableValueRange<float>(1f, 100f)));
        }

        /// <summary>The watcher of the settings file calls this when the file changed.</summary>
        public void ReadConfigValues(object sender, FileSystemEventArgs e)
        {
            Config.Reload();
            SaveWithRespectToConfigSet(true);
        }

        /// <summary>Writes the settings to the file; reload is true when they were just read from it.</summary>
        public void SaveWithRespectToConfigSet(bool reload)
        {
            Config.Save();
        }
    }
}
