// Stand-in for the More_World_Locations_AIO mod's dungeon packs: dungeon definitions with their custom prefabs, kept by name.
// No plugin class and no BepInEx reference: the loader does not load it at start, the runtime does when it is first used.
using System.Collections.Generic;

namespace More_World_Locations_AIO.Dungeons.Packs
{
    public class CustomPrefabDefinition
    {
        public string Name { get; set; }
        public string BasePrefab { get; set; }
    }

    public class DungeonPackDefinition
    {
        public string Name { get; set; }
        public CustomPrefabDefinition[] CustomPrefabs { get; set; } = new CustomPrefabDefinition[0];
    }

    public static class DungeonPackRegistrar
    {
        public static readonly Dictionary<string, DungeonPackDefinition> Packs = new Dictionary<string, DungeonPackDefinition>();
        public static void Register(DungeonPackDefinition definition) { Packs[definition.Name] = definition; }
    }
}
