/*
 * Checks what the HUD does when the player dies and when AutoDisplay is on, and tests DeadHud and
 * CruiserWatch directly on live Unity objects. DeadHud moves rows whose ancestors are hidden up to
 * a visible ancestor without moving them on screen, and Restore puts them back. CruiserWatch keeps
 * noted items for a two-second window and reports a move into or out of the Cruiser during that
 * window.
 */
using System;
using UltimateScan;
using UnityEngine;
using Xunit;

namespace UltimateScanner.Tests
{
    public class DisplayTests
    {
        [Fact]
        public void DeadDisplayLiftsTheHiddenRowsAndPutsThemBackOnRevival()
        {
            using HostProcess game = new HostProcess().Config("[3 ShipLootCruiser General]\nColor Mode = Normal\n");
            // While the player is dead, both rows must sit straight under Canvas at their usual
            // positions. Moving the 5-value outside scrap into the Cruiser updates the lifted row
            // to 15/15, and after revival the row is back under BottomMiddle.
            Transcript t = game.Run("land 41 Experimentation", "cruiser", "scrap 10 cruiser", "scrap 5 outside", "player outside", "wait 1.2",
                "player dead", "wait 1", "hud", "move 2 cruiser", "wait 1.2", "hud", "player alive", "wait 0.6", "hud");
            Assert.Contains("hud: Cruiser: 10/15 | text #00F2E6 | line #00F2E6 | at 960,170 | under Canvas", t.After("hud", 1));
            Assert.Contains("hud: SHIP:$0(0) | text #00F2E6 | line #00F2E6 | at 960,230 | under Canvas", t.After("hud", 1));
            Assert.Contains("hud: Cruiser: 15/15 | text #00F2E6 | line #00F2E6 | at 960,170 | under Canvas", t.After("hud", 2));
            Assert.Contains("hud: Cruiser: 15/15 | text #00F2E6 | line #00F2E6 | at 960,170 | under BottomMiddle", t.After("hud", 3));
        }

        [Fact]
        public void AutoDisplayShowsTheHudsAndFollowsLootAtOnce()
        {
            using HostProcess game = new HostProcess().Config("[0 Shared Config All Mods]\nAutoDisplay Interval = 10\n");
            // No wait follows either move, so the next dump already showing the new totals proves
            // the rows follow loot at once rather than on the 10 s interval.
            Transcript t = game.Run("land 41 Experimentation", "cruiser", "scrap 10 outside", "scrap 20 outside", "hud",
                "move 1 ship", "hud", "player outside", "move 2 cruiser", "hud");
            Assert.Contains("hud: SHIP:$0(0) |", t.After("hud", 1));
            Assert.Contains("hud: SHIP:$10(1) |", t.After("hud", 2));
            Assert.Contains("hud: Cruiser: 20/20 |", t.After("hud", 3));
            Assert.Contains("hud: Count:   1/1 |", t.After("hud", 3));
        }

        /// <summary>
        /// Because worldPositionStays is false, x and y are local to the parent; a null parent
        /// leaves the node at the scene root.
        /// </summary>
        private static GameObject Node(string name, Transform parent, float x, float y)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(x, y, 0f);
            return go;
        }

        [Fact]
        public void DeadHudLiftsToTheNearestVisibleAncestorInPlaceAndRestores()
        {
            GameObject canvas = Node("Canvas", null, 0f, 0f);
            GameObject hud = Node("Hud", canvas.transform, 100f, 0f);
            GameObject middle = Node("Middle", hud.transform, 10f, 20f);
            GameObject row = Node("Row", middle.transform, 1f, 2f);
            GameObject shown = Node("Shown", canvas.transform, 0f, 0f);
            // Orphan's only ancestor is deactivated and has no parent, so there is no visible
            // ancestor to lift it to.
            GameObject orphan = Node("Orphan", Node("Off", null, 0f, 0f).transform, 0f, 0f);
            orphan.transform.parent.gameObject.SetActive(false);
            // Hiding Hud makes Row invisible through Middle while Canvas stays active; Shown is
            // already visible.
            hud.SetActive(false);
            try
            {
                // Lift returns how many rows it moved, here only Row: Shown needs no move, Orphan
                // has nowhere to go and null is skipped.
                Assert.Equal(1, DeadHud.Lift(new[] { row, shown, orphan, null }));
                Assert.Same(canvas.transform, row.transform.parent);
                // World x stays 111 = Hud 100 + Middle 10 + Row 1, so the lift keeps the row in
                // place.
                Assert.Equal(111f, row.transform.position.x);
                Assert.True(DeadHud.IsLifted(row) && DeadHud.Active);
                // A row that is already lifted is not counted again.
                Assert.Equal(0, DeadHud.Lift(new[] { row }));
                // Restore reparents Row to Middle, again at world x 111, and clears Active.
                DeadHud.Restore();
                Assert.Same(middle.transform, row.transform.parent);
                Assert.Equal(111f, row.transform.position.x);
                Assert.False(DeadHud.Active);
            }
            finally { DeadHud.Restore(); }
        }

        [Fact]
        public void CruiserWatchReportsAMoveInOrOutWithinTwoSecondsOnly()
        {
            bool inside = false;
            CruiserWatch.Clear();
            // The probe replaces the real Cruiser check with this flag, so the test decides when
            // the item is inside.
            CruiserWatch.Probe = c => inside;
            try
            {
                GrabbableObject item = new GameObject("Item").AddComponent<GrabbableObject>();
                // A transform without a GrabbableObject is not taken, which keeps the count at 1.
                CruiserWatch.Add(new GameObject("Not loot").transform, 0);
                CruiserWatch.Add(item, 0);
                Assert.Equal(1, CruiserWatch.Count);
                // Poll(time) is true only when a watched item's inside state changed: no change at
                // 0.5, a move in at 1.0, and nothing new at 1.5.
                Assert.False(CruiserWatch.Poll(0.5));
                inside = true;
                Assert.True(CruiserWatch.Poll(1.0));
                Assert.False(CruiserWatch.Poll(1.5));
                CruiserWatch.Add(item, 1.5);                // noted again: watched until 3.5
                inside = false;
                // The move out at 3.0 falls inside the renewed window and is reported.
                Assert.True(CruiserWatch.Poll(3.0));
                inside = true;
                // At 3.6 the window has run out, so the move back in is not reported and the item
                // leaves the watch.
                Assert.False(CruiserWatch.Poll(3.6));
                Assert.Equal(0, CruiserWatch.Count);

                // Without the probe: a destroyed Cruiser is let go and the new one found.
                CruiserWatch.Probe = null;
                CruiserWatch.Clear();
                GameObject old = new GameObject("Old cruiser");
                old.AddComponent<VehicleController>();
                // Noted at 10, so 11.5 is still inside the window. By then Old cruiser is
                // destroyed and the item sits under New cruiser, which Poll must find through its
                // VehicleController.
                CruiserWatch.Add(item, 10);
                UnityEngine.Object.Destroy(old);
                GameObject next = new GameObject("New cruiser");
                next.AddComponent<VehicleController>();
                item.transform.SetParent(next.transform, false);
                Assert.True(CruiserWatch.Poll(11.5));
                UnityEngine.Object.Destroy(next);
            }
            finally { CruiserWatch.Probe = null; CruiserWatch.Clear(); }
        }
    }
}
