/*
 * Checks several guards in one case. The HUD grows its requirement row array when a piece needs
 * more rows than it holds. A drop table returns only the entry whose item has an ItemDrop, and
 * exactly one skip line is logged. An ArcheryTarget waking and running a frame logs nothing naming
 * it. UsefulRunestones returns a trimmed location name for a runestone's zone and an empty string
 * for an unknown zone.
 */
using HarmonyLib;
using UnityEngine;
using UsefulRunestones;
using Xunit;

public class PackGuardTests
{
    public PackGuardTests() { Game.Start(); }

    [Fact]
    public void PackGuardsCoverRowsDropsTargetsAndRunestoneNames()
    {
        // Rows are placed 70 apart along x so that the position of an added row can be checked.
        GameObject Row(float x) { var row = new GameObject("row", typeof(RectTransform)); ((RectTransform)row.transform).anchoredPosition = new Vector2(x, 0f); return row; }
        var hud = Host.Wake<Hud>("Hud");
        Traverse rows = Traverse.Create(hud).Field("m_requirementItems");
        rows.SetValue(new[] { Row(0f), Row(70f) });
        // Four requirements and a workbench are shown on a HUD holding two rows. Afterwards it
        // holds five.
        hud.SetupPieceInfo(Host.Wake<Piece>("piece", p => { p.m_resources = new Piece.Requirement[4]; p.m_craftingStation = Host.Wake<CraftingStation>("workbench"); }));
        GameObject[] all = rows.GetValue<GameObject[]>();
        Assert.Equal(5, all.Length);
        // The fifth row sits at 4 × 70 = 280, continuing the spacing of the first two rows.
        Assert.Equal(280f, ((RectTransform)all[4].transform).anchoredPosition.x);
        Assert.True(all[4].activeSelf);

        var stone = new GameObject("Stone");
        stone.AddComponent<ItemDrop>();
        var table = new DropTable();
        table.m_drops.Add(new DropTable.DropData { m_item = new GameObject("Junk") });
        table.m_drops.Add(new DropTable.DropData { m_item = stone });
        table.m_drops.Add(new DropTable.DropData());
        Assert.Single(table.GetDropListItems());
        // The log is shared by the whole process. Splitting it into two pieces means exactly one
        // skip line has been written, even though both the Junk entry and the empty entry were
        // dropped.
        Assert.Equal(2, Plugins.Log.Split("Skipped an unresolved/non-item drop entry").Length);

        string before = Plugins.Log;
        Host.Wake<ArcheryTarget>("ArcheryTarget");
        EngineLoop.Frame();
        // Only the text logged after "before" is searched.
        Assert.DoesNotContain("ArcheryTarget", Plugins.Log.Substring(before.Length));

        var pos = new Vector3(640f, 0f, 0f);
        ZoneSystem.instance.RegisterLocation(new ZoneSystem.ZoneLocation { m_prefabName = " Runestone_Boars " }, pos, true);
        // The location was registered with spaces around its name, and the lookup returns the name
        // trimmed.
        Assert.Equal("Runestone_Boars", UsefulRunestonesRuntime.GetRunestoneGlobalPinConfiguredDefaultName(ZoneSystem.GetZone(pos).ToString()));
        Assert.Equal("", UsefulRunestonesRuntime.GetRunestoneGlobalPinConfiguredDefaultName("99,99"));
    }
}
