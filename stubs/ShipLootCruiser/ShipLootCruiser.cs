// Replacement for the ShipLootCruiser plug-in that Ultimate Scanner embeds, written from what
// Ultimate Scanner calls in it: one HUD row with the value and count of the scrap in the ship
// (and in a Cruiser magneted to it), shown for Display Time seconds after a scan.
using System;
using System.Diagnostics;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using TMPro;
using UltimateScan;
using UnityEngine;

namespace ShipLootCruiser
{
    [BepInPlugin("OreoM.ShipLootCruiser", "ShipLootCruiser", "1.0.0")]
    public class ShipLootCruiser : BaseUnityPlugin
    {
        public static PluginConfig config;
        internal static BepInEx.Logging.ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            config = new PluginConfig(Shim.Hidden ?? Config);
            Util.Postfix(Shim.Owner(Info.Metadata.GUID), "HUDManager", "PingScan_performed",
                typeof(Patches.HudManagerPatcher).GetMethod("Refresh", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static));
        }

        private void Update() { Patches.HudManagerPatcher.HideWhenDue(); }
    }

    public class PluginConfig
    {
        public ConfigEntry<float> DisplayTime;
        public PluginConfig(ConfigFile file) { DisplayTime = file.Bind("General", "Display Time", 10f, "Seconds the ship total stays on screen."); }
    }
}

namespace ShipLootCruiser.Patches
{
    public static class HudManagerPatcher
    {
        public static bool ShipTextHas, ShipLineHas;
        public static float ShipTextR, ShipTextG, ShipTextB, ShipLineR, ShipLineG, ShipLineB;
        public static float OffsetX, OffsetY;
        public static string Template = "SHIP:${value}({count})";
        public static bool ShowAnywhere;
        public static bool ExcludeBodies = true;
        public static float CacheSeconds;
        public static bool LogTiming;

        private static GameObject _totalCounter;
        private static TMP_Text _text;
        private static Vector3 _base;
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static double _shownUntil, _countedAt = double.MinValue;
        private static int _value, _count;

        // The ship total; only in the ship (alive) unless ShowAnywhere.
        private static void Refresh()
        {
            PlayerControllerB player = GameNetworkManager.Instance == null ? null : GameNetworkManager.Instance.localPlayerController;
            bool here = player != null && !player.isPlayerDead && player.isInHangarShipRoom;
            if (player == null || !(here || ShowAnywhere)) { Show(false); return; }
            if (_totalCounter == null) _totalCounter = Util.Row(30f, out _text, out _base);
            if (_totalCounter == null) return;

            double now = Clock.Elapsed.TotalSeconds;
            if (now - _countedAt >= CacheSeconds)
            {
                Stopwatch timer = Stopwatch.StartNew();
                Count(out _value, out _count);
                _countedAt = now;
                if (LogTiming) ShipLootCruiser.Log.LogInfo("Ship scan took " + timer.Elapsed.TotalMilliseconds.ToString("F2") + " ms.");
            }
            _text.text = Template.Replace("{value}", _value.ToString()).Replace("{count}", _count.ToString());
            UltimateStyle.Row(_totalCounter, _text, ShipTextHas, ShipTextR, ShipTextG, ShipTextB, ShipLineHas, ShipLineR, ShipLineG, ShipLineB);
            Util.Place(_totalCounter, _base, OffsetX, OffsetY);
            _shownUntil = now + ShipLootCruiser.config.DisplayTime.Value;
            Show(true);
        }

        private static void Count(out int value, out int count)
        {
            value = count = 0;
            GameObject ship = GameObject.Find("Environment/HangarShip");
            VehicleController[] cars = UnityEngine.Object.FindObjectsOfType<VehicleController>();
            foreach (GrabbableObject g in UltimateStyle.Items())
            {
                if (g.itemProperties == null || !g.itemProperties.isScrap || g.deactivated) continue;
                if (ExcludeBodies && g is RagdollGrabbableObject) continue;
                bool held = g.isInShipRoom || (ship != null && g.transform.IsChildOf(ship.transform));
                foreach (VehicleController car in cars)
                    held |= car.magnetedToShip && g.transform.IsChildOf(car.transform);
                if (held) { value += g.scrapValue; count++; }
            }
        }

        internal static void HideWhenDue()
        {
            if (Clock.Elapsed.TotalSeconds > _shownUntil) Show(false);
        }

        private static void Show(bool on)
        {
            if (_totalCounter != null && _totalCounter.activeSelf != on) _totalCounter.SetActive(on);
        }
    }
}
