// Replacement for the CruiserScrapCounter plug-in that Ultimate Scanner embeds, written from what
// Ultimate Scanner calls in it: two HUD rows with the scrap in the Cruiser against the scrap left
// on the moon, shown for Display Time seconds after a scan.
using System;
using System.Diagnostics;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using TMPro;
using UltimateScan;
using UnityEngine;

namespace CruiserScrapCounter
{
    [BepInPlugin("CruiserScrapCounter", "CruiserScrapCounter", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static ConfigEntry<float> DisplayTime, OffsetX, OffsetY;
        public static ConfigEntry<string> Format;

        private void Awake()
        {
            ConfigFile own = Shim.Hidden ?? Config;
            DisplayTime = own.Bind("General", "Display Time", 10f, "Seconds the counter stays on screen.");
            OffsetX = own.Bind("General", "Offset X", 0f, "Moves the counter right.");
            OffsetY = own.Bind("General", "Offset Y", 0f, "Moves the counter up.");
            Format = (Shim.Shared ?? Config).Bind("1 CruiserScrapCounter", "Format", "Cruiser: {0}/{1}\\nCount:   {2}/{3}",
                "{0} cruiser value, {1} moon value, {2} cruiser items, {3} moon items. \\n = new line.");
            Util.Postfix(Shim.Owner(Info.Metadata.GUID), "HUDManager", "PingScan_performed", typeof(CruiserScanPatch).GetMethod("Postfix"));
        }

        private void Update() { CruiserScanPatch.HideWhenDue(); }
    }

    public static class CruiserScanPatch
    {
        public static bool CruiserTextHas, CruiserLineHas, CountTextHas, CountLineHas;
        public static float CruiserTextR, CruiserTextG, CruiserTextB, CruiserLineR, CruiserLineG, CruiserLineB;
        public static float CountTextR, CountTextG, CountTextB, CountLineR, CountLineG, CountLineB;

        private static GameObject[] _counters;
        private static TMP_Text[] _texts;
        private static Vector3[] _bases;
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static double _shownUntil;

        // Shows the two rows; hidden inside the facility, without a Cruiser or on a disabled moon.
        public static void Postfix()
        {
            VehicleController car = UnityEngine.Object.FindObjectOfType<VehicleController>();
            PlayerControllerB player = GameNetworkManager.Instance == null ? null : GameNetworkManager.Instance.localPlayerController;
            if (player == null || player.isInsideFactory || car == null || LootTracker.IsDisabledMoon()) { Show(false); return; }
            if (!Create()) return;

            int cv, cc, mv, mc;
            LootTracker.Count(car, out cv, out cc, out mv, out mc);
            string[] lines = string.Format(Plugin.Format.Value.Replace("\\n", "\n"), cv, mv, cc, mc).Split('\n');
            _texts[0].text = lines[0];
            _texts[1].text = lines.Length > 1 ? lines[1] : string.Empty;
            UltimateStyle.Row(_counters[0], _texts[0], CruiserTextHas, CruiserTextR, CruiserTextG, CruiserTextB, CruiserLineHas, CruiserLineR, CruiserLineG, CruiserLineB);
            UltimateStyle.Row(_counters[1], _texts[1], CountTextHas, CountTextR, CountTextG, CountTextB, CountLineHas, CountLineR, CountLineG, CountLineB);
            for (int i = 0; i < 2; i++)
                Util.Place(_counters[i], _bases[i], Plugin.OffsetX.Value, Plugin.OffsetY.Value);
            _shownUntil = Clock.Elapsed.TotalSeconds + Plugin.DisplayTime.Value;
            Show(true);
        }

        internal static void HideWhenDue()
        {
            if (_counters != null && Clock.Elapsed.TotalSeconds > _shownUntil) Show(false);
        }

        private static bool Create()
        {
            if (_counters != null && _counters[0] != null && _counters[1] != null) return true;
            _counters = new GameObject[2];
            _texts = new TMP_Text[2];
            _bases = new Vector3[2];
            _counters[0] = Util.Row(-30f, out _texts[0], out _bases[0]);
            _counters[1] = Util.Row(-50f, out _texts[1], out _bases[1]);
            return _counters[0] != null;
        }

        private static void Show(bool on)
        {
            if (_counters == null) return;
            foreach (GameObject row in _counters) if (row != null && row.activeSelf != on) row.SetActive(on);
        }
    }

    public static class LootTracker
    {
        public static bool ExcludeBodies = true;

        // No Cruiser counting at the Company.
        public static bool IsDisabledMoon() { return UltimateStyle.Hidden("Gordion"); }

        // The scrap in the Cruiser, and all scrap on the moon outside the ship (the Cruiser's
        // included).
        public static void Count(VehicleController vehicle, out int cruiserValue, out int cruiserCount, out int moonValue, out int moonCount)
        {
            cruiserValue = cruiserCount = moonValue = moonCount = 0;
            GameObject ship = GameObject.Find("Environment/HangarShip");
            foreach (GrabbableObject g in UltimateStyle.Items())
            {
                if (g.itemProperties == null || !g.itemProperties.isScrap || g.deactivated) continue;
                if (ExcludeBodies && g is RagdollGrabbableObject) continue;
                bool inCar = g.transform.IsChildOf(vehicle.transform);
                if (!inCar && (g.isInShipRoom || (ship != null && g.transform.IsChildOf(ship.transform)))) continue;
                moonValue += g.scrapValue;
                moonCount++;
                if (inCar) { cruiserValue += g.scrapValue; cruiserCount++; }
            }
        }
    }
}
