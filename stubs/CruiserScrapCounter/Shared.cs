// Part of the replacements for the two embedded HUD plug-ins (stubs/CruiserScrapCounter and
// stubs/ShipLootCruiser link this one file): the parts Ultimate Scanner reaches in both.
using System;
using System.Reflection;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;

namespace UltimateScan
{
    // Ultimate Scanner's config files, set before the plug-in's Awake when it is loaded embedded.
    public static class Shim
    {
        public static ConfigFile Shared;
        public static ConfigFile Hidden;

        // The Harmony owner id: "UltimateScan." + GUID embedded, the bare GUID on its own.
        public static string Owner(string guid) { return Shared == null ? guid : "UltimateScan." + guid; }
    }

    // The colour mode and rows of this plug-in, painted by its own copy of UltimateStyle.
    public static class Util
    {
        public static int Mode;
        public static float Speed = 1f;

        public static void Tick()
        {
            UltimateStyle.Mode = Mode;
            UltimateStyle.Speed = Speed;
            UltimateStyle.Tick();
        }
        public static int RowCount() { return UltimateStyle.RowCount(); }
        public static TMP_Text TextAt(int i) { return UltimateStyle.TextAt(i); }
        public static void SetEnv(int i, float r, float g, float b) { UltimateStyle.SetEnv(i, r, g, b); }
        public static void ClearEnv() { UltimateStyle.ClearEnv(); }

        // A postfix through Harmony, found by reflection as Ultimate Scanner does.
        internal static void Postfix(string owner, string type, string method, MethodInfo postfix)
        {
            Type h = Type.GetType("HarmonyLib.Harmony, 0Harmony");
            Type hm = Type.GetType("HarmonyLib.HarmonyMethod, 0Harmony");
            MethodInfo target = Type.GetType(type + ", Assembly-CSharp").GetMethod(method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            foreach (MethodInfo patch in h.GetMethods())
            {
                if (patch.Name != "Patch" || patch.GetParameters()[0].ParameterType != typeof(MethodBase)) continue;
                object[] args = new object[patch.GetParameters().Length];
                args[0] = target;
                args[2] = Activator.CreateInstance(hm, postfix);
                patch.Invoke(Activator.CreateInstance(h, owner), args);
                return;
            }
        }

        private static Transform _home;

        // A copy of the game's HUD value counter under its parent, y units from it; null while
        // the HUD is not there yet.
        internal static GameObject Row(float y, out TMP_Text text, out Vector3 basePos)
        {
            GameObject template = GameObject.Find("/Systems/UI/Canvas/IngamePlayerHUD/BottomMiddle/ValueCounter");
            text = null;
            basePos = Vector3.zero;
            if (template == null) return null;
            _home = template.transform.parent;
            GameObject row = UnityEngine.Object.Instantiate(template, template.transform.parent);
            Vector3 p = template.transform.localPosition;
            basePos = new Vector3(p.x, p.y + y, p.z);
            row.transform.localPosition = basePos;
            text = row.GetComponentInChildren<TextMeshProUGUI>();
            row.SetActive(false);
            return row;
        }

        // Puts a row at its base plus the offsets, on screen: it stays in place wherever it hangs.
        internal static void Place(GameObject row, Vector3 basePos, float x, float y)
        {
            Vector3 home = _home == null ? Vector3.zero : _home.position;
            row.transform.position = home + new Vector3(basePos.x + x, basePos.y + y, basePos.z);
        }
    }
}
