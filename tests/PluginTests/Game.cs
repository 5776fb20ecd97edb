using System.Collections.Generic;

// This process's installation: the stand-in mods at their default versions and the settings that
// the jobs are seen with.
public static class Game
{
    public static void Start()
    {
        Plugins.Start(new string[0], new Dictionary<string, string>
        {
            ["local.profile.compatibilityfix"] = "[Farming]\nFruit Regrowth Minutes = 30\n[Boss Combat]\nEnable Boss Tempo Phases = true\n",
            ["TastyChickenLegs.AutomaticFuel"] = "[Base Settings]\nStationToggleKey = Home\nMod ToggleKey = End\n"
        });
    }
}
