using System;
using System.Collections.Generic;
using UnityEngine;

namespace UltimateScan
{
    // Lifts objects that a hidden parent keeps out of sight up to their nearest visible
    // ancestor, and puts everything back on Restore. Nothing is destroyed or deactivated.
    internal static class DeadHud
    {
        private static readonly Dictionary<GameObject, Transform> Original = new Dictionary<GameObject, Transform>();

        public static bool Active { get { return Original.Count > 0; } }

        public static bool IsLifted(GameObject go)
        {
            return go != null && Original.ContainsKey(go);
        }

        // True if this object sits under a parent that is hidden.
        public static bool HiddenByParent(GameObject go)
        {
            if (go == null) { return false; }
            Transform p = go.transform.parent;
            return p != null && !p.gameObject.activeInHierarchy;
        }

        public static int Lift(IEnumerable<GameObject> rows)
        {
            int n = 0;
            foreach (GameObject go in rows)
            {
                try
                {
                    // Skipping objects that are already lifted keeps the first recorded parent. A
                    // second lift would record the anchor instead, and Restore could not undo it.
                    if (go == null || Original.ContainsKey(go) || !HiddenByParent(go)) { continue; }
                    // Climb until we reach something that is still visible.
                    Transform anchor = go.transform.parent;
                    while (anchor != null && !anchor.gameObject.activeInHierarchy) { anchor = anchor.parent; }
                    // Every ancestor is hidden, so there is nowhere visible to put it.
                    if (anchor == null) { continue; }
                    // Recorded before reparenting, because after SetParent the original parent can
                    // no longer be read.
                    Original[go] = go.transform.parent;   // keep WorldPositionStays, so it shows in place
                    go.transform.SetParent(anchor, true);
                    n++;
                }
                catch (Exception) { }
            }
            return n;
        }

        public static void Restore()
        {
            foreach (var kv in new List<KeyValuePair<GameObject, Transform>>(Original))
            {
                try
                {
                    // An entry whose object or original parent has been destroyed is dropped
                    // without being put back.
                    if (kv.Key != null && kv.Value != null) { kv.Key.transform.SetParent(kv.Value, true); }
                }
                catch (Exception) { }
            }
            Original.Clear();
        }
    }
}
