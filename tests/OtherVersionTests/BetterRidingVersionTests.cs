/*
 * Checks that with BetterRiding 1.0.2 from Game.Start, the keybind compatibility logs its skip
 * warning and patches neither the recall postfix nor the compendium Unlock method.
 */
using HarmonyLib;
using Xunit;

public class BetterRidingVersionTests
{
    public BetterRidingVersionTests() { Game.Start(); }

    [Fact]
    public void AnotherBetterRidingVersionIsLeftAlone()
    {
        Assert.Contains("[Warning: 4P Keybind Compatibility] Better Riding key correction skipped: only version 1.0.3 is verified.", Plugins.Log);
        Assert.Null(Harmony.GetPatchInfo(AccessTools.Method("BetterRiding.Patches.CallOwnedPetPatch+Player_Update_Patch:Postfix")));
        Assert.Null(Harmony.GetPatchInfo(AccessTools.Method("BetterRiding.Compendium.BetterRidingCompendium:Unlock")));
    }
}
