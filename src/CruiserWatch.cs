using System;
using System.Collections.Generic;
using UnityEngine;

namespace UltimateScan
{
    internal static class CruiserWatch
    // Watches items for a couple of seconds and notices when their parent becomes, or stops
    // being, the cruiser.
    {
        private sealed class Watched { public Component C; public bool Last; public double Until; }
        private const double Seconds = 2.0;
        private const int MaxItems = 64;
        private static readonly List<Watched> Items = new List<Watched>();
        private static Transform _cruiser;
        private static double _nextFind;

        public static int Count { get { return Items.Count; } }
        /// <summary>
        /// Resetting _nextFind lets the next check search for the vehicle straight away.
        /// </summary>
        public static void Clear() { Items.Clear(); _cruiser = null; _nextFind = 0.0; }

        // Answers "is this component in the cruiser right now". When unset, being a child of
        // the vehicle counts.
        public static Func<Component, bool> Probe = null;

        /// <summary>
        /// Only GrabbableObject instances are tracked, and any exception is swallowed so the caller
        /// is never interrupted.
        /// </summary>
        public static void Add(object o, double now)
        {
            try
            {
                if (!(o is GrabbableObject)) { return; }
                Component c = (Component)o;
                if (Rf.Dead(c)) { return; }
                foreach (var it in Items)
                {
                    if (ReferenceEquals(it.C, c)) { it.Until = now + Seconds; return; }   // a second note, just push the deadline
                }
                // Items are appended, so index 0 is the oldest. It is dropped to keep the list at
                // 64.
                if (Items.Count >= MaxItems) { Items.RemoveAt(0); }
                // The state at the moment of adding is the baseline, so Poll reports only later
                // moves, not where the item started.
                Items.Add(new Watched { C = c, Last = InCruiser(c, now), Until = now + Seconds });
            }
            catch (Exception) { }
        }

        // True if any item just moved in or out of the cruiser
        public static bool Poll(double now)
        {
            if (Items.Count == 0) { return false; }
            bool changed = false;
            // Walks backwards so RemoveAt does not skip the next item.
            for (int i = Items.Count - 1; i >= 0; i--)
            {
                Watched w = Items[i];
                // An expired item is removed before it is checked, so a move after its deadline is
                // never reported.
                if (Rf.Dead(w.C) || now > w.Until) { Items.RemoveAt(i); continue; }
                bool nowIn = InCruiser(w.C, now);
                if (nowIn != w.Last) { w.Last = nowIn; changed = true; }
            }
            return changed;
        }

        private static bool InCruiser(Component c, double now)
        {
            try
            {
                var probe = Probe;
                if (probe != null) { return probe(c); }
                // The vehicle transform is cached. A new search runs only while it is missing, and
                // at most once a second.
                if (Rf.Dead(_cruiser) && now >= _nextFind)
                {
                    _cruiser = null;
                    _nextFind = now + 1.0;   // don't rescan for it every frame while it's missing
                    var t = Rf.T("VehicleController");
                    Component v = t == null ? null : UnityEngine.Object.FindObjectOfType(t) as Component;
                    if (!Rf.Dead(v)) { _cruiser = v.transform; }
                }
                return !Rf.Dead(_cruiser) && c.transform.IsChildOf(_cruiser);
            }
            catch (Exception) { return false; }
        }
    }
}
