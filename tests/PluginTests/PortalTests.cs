/*
 * Checks TargetPortal behaviour in the profile. Tamed dragons follow the player through a portal
 * whose target is picked on the map after a long wait, while a tamed wolf and a wild dragon stay
 * behind. During teleport selection, portal ZDOs are force-sent and pinned, the vanilla-only limit
 * is honoured, and a null knownPortals defers the refresh with warnings. PortalAnnouncementTracker
 * reports each new or changed portal once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using TargetPortal;
using UnityEngine;
using Xunit;

public class PortalTests
{
    public PortalTests() { Game.Start(); }

    [Fact]
    public void DragonsFollowThroughAPortalPickedOnTheMapLate()
    {
        // Two wooden portals 1000 apart on x, both at y 29.9.
        GameObject prefab = ZNetScene.instance.GetPrefab("portal_wood");
        Vector3 a = new Vector3(1000f, 29.9f, 0f), b = new Vector3(2000f, 29.9f, 0f);
        var trigger = UnityEngine.Object.Instantiate(prefab, a, Quaternion.identity).GetComponentInChildren<TeleportWorldTrigger>();
        UnityEngine.Object.Instantiate(prefab, b, Quaternion.identity);
        // A collider is added so the trigger can be given the player's collider.
        Player player = Plugins.Creature<Player>("Player", p => { p.gameObject.AddComponent<Collider>(); p.transform.position = a; });
        player.SetLocalPlayer();
        Func<string, bool, Character> near = (name, tamed) => Plugins.Creature<Character>(name, c => { c.transform.position = a + Vector3.right; c.SetTamed(tamed); });
        Character fire = near("Dragon_Fire", true), frost = near("Dragon_Frost", true), wolf = near("Wolf", true), wild = near("Dragon_Fire_Wild", false);
        // OnTriggerEnter is private, so it is invoked by reflection.
        Action enter = () => AccessTools.Method(typeof(TeleportWorldTrigger), "OnTriggerEnter").Invoke(trigger, new object[] { player.GetComponent<Collider>() });
        // Clicks the map at b's x and z during one frame with the mouse button down.
        Action pick = () => { Input.mousePosition = new Vector3(b.x, b.z); Input.Press(KeyCode.Mouse0); EngineLoop.Frame(); Input.Release(KeyCode.Mouse0); };
        EngineLoop.Frame(0.6f);
        enter();
        Assert.True(Map.Teleporting);
        // 31 s pass before the pick, so the target is chosen late.
        EngineLoop.Frame(31f);
        pick();
        // Under the global water line but not locally wet: only the dragons' retry finds spots, lifted,
        // the second one turned away from the first.
        Vector3 ahead = b + Vector3.forward * 4f + Vector3.up * 0.65f;
        Assert.True(Vector3.Distance(fire.transform.position, ahead) < 0.01f);
        // Frost is lifted to the same height as fire but stands more than 2 units from fire's
        // spot.
        Assert.Equal(ahead.y, frost.transform.position.y, 3);
        Assert.True(Vector3.Distance(frost.transform.position, ahead) > 2f);
        // The tamed wolf and the wild dragon stay where they were placed.
        Assert.Equal(a + Vector3.right, wolf.transform.position);
        Assert.Equal(a + Vector3.right, wild.transform.position);

        // Re-entering and picking, then re-entering with the player dead before the pick,
        // refreshes no dragon selection.
        int refreshed = DragonPortalBridge.RefreshedSelections;
        enter();
        pick();
        player.transform.position = a;
        enter();
        player.SetHealth(0f);
        pick();
        Assert.Equal(refreshed, DragonPortalBridge.RefreshedSelections);
        UnityEngine.Object.Destroy(player.gameObject);
    }

    [Fact]
    public void PortalsAreSentAndPinnedWithinHalfASecond()
    {
        ZDOMan man = ZDOMan.instance;
        // portal_custom is registered as a portal prefab so that both ZDOs count as portals.
        man.m_portalPrefabs.Add("portal_custom".GetStableHashCode());
        ZDO wood = man.CreateNewZDO(new Vector3(3000f, 0f, 0f), "portal_wood".GetStableHashCode());
        ZDO custom = man.CreateNewZDO(new Vector3(3100f, 0f, 0f), "portal_custom".GetStableHashCode());
        Player player = Plugins.Creature<Player>("Player");
        player.SetLocalPlayer();
        Map.Teleporting = true;
        Func<ZDO, bool> pinned = z => Minimap.instance.m_pins.Exists(p => p.m_pos == z.GetPosition());
        // After one 0.6 s frame, the custom portal is queued in m_forceSend and both portals are
        // pinned.
        EngineLoop.Frame(0.6f);
        Assert.Contains(custom.m_uid, man.m_forceSend);
        Assert.True(pinned(wood) && pinned(custom));

        // After the wood portal's tag changes with the vanilla-only limit on, only wood is sent,
        // known and pinned.
        man.m_forceSend.Clear();
        wood.Set("tag", "Home");
        TargetPortalPlugin.limitToVanillaPortals.Value = true;
        EngineLoop.Frame(0.6f);
        Assert.Equal(new[] { wood.m_uid }, man.m_forceSend);
        Assert.Contains(wood, TargetPortalPlugin.knownPortals);
        Assert.True(pinned(wood) && !pinned(custom));
        TargetPortalPlugin.limitToVanillaPortals.Value = false;

        // With knownPortals null, the refresh is deferred; three frames (two of 0.6 s and one of
        // 30 s) add two warnings.
        int warnings = Warnings();
        TargetPortalPlugin.knownPortals = null;
        EngineLoop.Frames(2, 0.6f);
        EngineLoop.Frame(30f);
        Assert.Equal(warnings + 2, Warnings());
        TargetPortalPlugin.knownPortals = new HashSet<ZDO>();
        // Once a set is given back, the next frame fills it again.
        EngineLoop.Frame(0.6f);
        Assert.Contains(custom, TargetPortalPlugin.knownPortals);
        Map.Teleporting = false;
        UnityEngine.Object.Destroy(player.gameObject);
    }

    /// <summary>
    /// Splitting the log gives one piece more than the number of occurrences, and only the
    /// difference is compared.
    /// </summary>
    static int Warnings() { return Plugins.Log.Split("Portal refresh deferred").Length; }

    [Fact]
    public void TrackerAnnouncesNewAndChangedPortalsOnce()
    {
        // Two ZDOs that share prefab hash 1.
        ZDO p = ZDOMan.instance.CreateNewZDO(Vector3.zero, 1), q = ZDOMan.instance.CreateNewZDO(Vector3.one, 1);
        var tracker = new PortalAnnouncementTracker();
        var sent = new List<ZDOID>();
        // The duplicate q and the null are ignored, so p and q are each sent once.
        Assert.True(tracker.Update(new[] { p, q, q, null }, sent.Add));
        Assert.Equal(new[] { p.m_uid, q.m_uid }, sent);
        sent.Clear();
        Assert.False(tracker.Update(new[] { p, q }, sent.Add));
        // Seven edits to p: position, rotation, prefab, portal mode, tag, owner ID and owner name.
        // Each one makes Update report a change.
        var edits = new Action[] { () => p.SetPosition(Vector3.up), () => p.SetRotation(Quaternion.Euler(0f, 90f, 0f)), () => p.SetPrefab(2),
            () => p.Set("TargetPortal PortalMode", 1), () => p.Set("tag", "Home"), () => p.Set("TargetPortal PortalOwnerId", "7"), () => p.Set("TargetPortal PortalOwnerName", "Ann") };
        foreach (Action edit in edits) { edit(); Assert.True(tracker.Update(new[] { p, q }, sent.Add)); }
        Assert.Equal(Enumerable.Repeat(p.m_uid, 7), sent);
        // A change to health is not tracked, so Update reports nothing.
        p.Set("health", 3);
        Assert.False(tracker.Update(new[] { p, q }, sent.Add));
        // Dropping q from the list counts as a change.
        Assert.True(tracker.Update(new[] { p }, sent.Add));
        // q's return is reported even without a send callback, and sent stays at seven.
        Assert.True(tracker.Update(new[] { p, q }, null));
        Assert.Equal(7, sent.Count);
    }
}
