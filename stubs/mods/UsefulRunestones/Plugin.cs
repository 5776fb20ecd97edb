// Stand-in for the UsefulRunestones mod 1.0.3: the default name of a runestone's global map pin, from its location.
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;

namespace UsefulRunestones
{
    [BepInPlugin("sighsorry.UsefulRunestones", "UsefulRunestones", "1.0.3")]
    public class UsefulRunestonesPlugin : BaseUnityPlugin { }

    public static class UsefulRunestonesRuntime
    {
        public static string GetZoneLocationPrefabName(ZoneSystem.ZoneLocation location) { return location.m_prefabName; }

        /// <summary>The pin of the location placed in the zone "x,y" is named after that location.</summary>
        public static string GetRunestoneGlobalPinConfiguredDefaultName(string zone)
        {
            string[] xy = zone.Split(',');
            var instances = (Dictionary<Vector2i, ZoneSystem.LocationInstance>)AccessTools.Field(typeof(ZoneSystem), "m_locationInstances").GetValue(ZoneSystem.instance);
            ZoneSystem.LocationInstance instance;
            instances.TryGetValue(new Vector2i(int.Parse(xy[0]), int.Parse(xy[1])), out instance);
            return GetZoneLocationPrefabName(instance.m_location);
        }
    }
}
