// Stand-in for the BossRules mod 1.1.8: its optional bridge to the DataForge mod, looked for from time to time.
using System.IO;
using System.Reflection;
using BepInEx;

namespace BossRules
{
    [BepInPlugin("sighsorry.BossRules", "BossRules", "1.1.8")]
    public class BossRulesPlugin : BaseUnityPlugin
    {
        private void Awake() { InvokeRepeating(nameof(ConnectDataForge), 5f, 5f); }
        private void ConnectDataForge() { DataForgeStatusEffectBridge.TryResolveAndSubscribe(); }
    }

    public static class DataForgeStatusEffectBridge
    {
        private static Assembly _dataForge;

        /// <summary>Asks the runtime, and so the loader's plugin folder, for DataForge; true once it is there.</summary>
        public static bool TryResolveAndSubscribe()
        {
            if (_dataForge != null) return true;
            try { _dataForge = Assembly.Load(new AssemblyName("DataForge")); }
            catch (IOException) { }
            return _dataForge != null;
        }
    }
}
