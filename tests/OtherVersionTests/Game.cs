using System.Collections.Generic;

// This process's installation: the stand-in mods whose other versions the jobs are seen with.
public static class Game
{
    public static void Start()
    {
        Plugins.Start(new[] { "EpicLoot=0.15.1", "InventorySlots=1.6.18", "BetterRiding=1.0.2" }, new Dictionary<string, string>());
    }
}
