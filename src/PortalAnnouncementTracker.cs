/*
 * Detects portals that are new or changed since the last poll by snapshotting each portal ZDO's
 * position, rotation, prefab, tag and target-portal mode and owner keys. Each Update call compares
 * the full current set against the snapshot dictionary from the previous call, then replaces that
 * dictionary.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class PortalAnnouncementTracker
{
    private Dictionary<ZDOID, State> previous = new Dictionary<ZDOID, State>();

    public bool Update(IEnumerable<ZDO> portals, Action<ZDOID> announce)
    {
        var current = new Dictionary<ZDOID, State>();
        bool changed = false;
        foreach (var z in portals)
        {
            // Null entries are skipped, and so are repeated ids, so a duplicate ZDO is compared
            // and announced only once.
            if (z == null || current.ContainsKey(z.m_uid)) continue;
            var s = new State(z);
            // An id missing from the previous snapshot counts as changed, so the first call
            // announces every portal.
            if (!previous.TryGetValue(z.m_uid, out var old) || !s.Same(old))
            {
                changed = true;
                announce?.Invoke(z.m_uid);
            }
            current.Add(z.m_uid, s);
        }
        // Removed portals are never announced; they show only through the count, e.g. 3 before and
        // 2 now returns true.
        if (previous.Count != current.Count) changed = true;
        previous = current;
        return changed;
    }

    private sealed class State
    {
        public Vector3 Position;
        public Quaternion Rotation;
        public int Prefab, Mode;
        public string Tag, Owner, OwnerName;

        public State(ZDO z)
        {
            Position = z.GetPosition();
            Rotation = z.GetRotation();
            Prefab = z.GetPrefab();
            Mode = z.GetInt("TargetPortal PortalMode", 0);
            Tag = z.GetString("tag", "");
            Owner = z.GetString("TargetPortal PortalOwnerId", "");
            OwnerName = z.GetString("TargetPortal PortalOwnerName", "");
        }

        public bool Same(State s) =>
            Position == s.Position && Rotation == s.Rotation && Prefab == s.Prefab && Mode == s.Mode &&
            Tag == s.Tag && Owner == s.Owner && OwnerName == s.OwnerName;
    }
}
