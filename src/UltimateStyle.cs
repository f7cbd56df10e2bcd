/*
 * Recolours up to eight scan rows, each a UI root with a text label, either with a stored baseline
 * colour or with a per-frame animation chosen by Mode. Row registers a row and paints it at once,
 * and Tick repaints every registered row each frame; both share the static row arrays and the
 * Paint helper. Items shares one per-frame list of loot objects through AppDomain data. Fast reads
 * a bool field through an emitted getter. Hidden checks the current moon's name by reflection.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public static class UltimateStyle
{
    public static int Mode;
    public static float Speed;

    const int Max = 8;

    /// <summary>
    /// Parallel per-row arrays indexed by slot; only the first _count slots are in use.
    /// </summary>
    static GameObject[] _roots;
    static TMP_Text[] _texts;
    /// <summary>
    /// Eight floats per row: text flag, text RGB, line flag, line RGB. A flag counts as set when
    /// above 0.5.
    /// </summary>
    static float[] _base;
    /// <summary>
    /// Four floats per row: a set flag, then RGB.
    /// </summary>
    static float[] _env;
    static int _count;
    /// <summary>
    /// Stopwatch timestamp taken on the first animated colour request, so animation time starts
    /// near zero.
    /// </summary>
    static long _start;
    static bool _wasAnimated;
    static int _lastFrame = -1;

    // Runs once per frame: paints every scan row its animated colour.
    public static void Tick()
    {
        try
        {
            if (_count == 0) return;

            // Static (0) writes the stored colour once.
            if (Mode == 0)
            {
                // Baseline colours are rewritten only after an animated paint has happened, so a
                // static mode costs nothing on later frames.
                if (!_wasAnimated) return;
                _wasAnimated = false;
                for (int i = 0; i < _count; i++)
                {
                    int b = i * 8;
                    Paint(_roots[i], _texts[i],
                          _base[b] > 0.5f, _base[b + 1], _base[b + 2], _base[b + 3],
                          _base[b + 4] > 0.5f, _base[b + 5], _base[b + 6], _base[b + 7]);
                }
                return;
            }

            int frame = Time.frameCount;
            // Tick may be called more than once per frame; only the first call for a frame
            // repaints.
            if (frame == _lastFrame) return;
            _lastFrame = frame;

            for (int i = 0; i < _count; i++)
            {
                // Unity's overloaded null test also treats destroyed objects as null, so rows
                // whose text and root are both gone are skipped.
                if (_texts[i] == null && _roots[i] == null) continue;

                float r, g, b;
                if (!AnimatedColor(i, out r, out g, out b)) continue;

                // Animated modes paint text and panel graphics the same colour.
                Paint(_roots[i], _texts[i], true, r, g, b, true, r, g, b);
                _wasAnimated = true;
            }
        }
        catch (Exception) { }
    }

// ---------------------------------------------------------------------------
// Applying a colour to a row, shared by the static and animated paths.
// ---------------------------------------------------------------------------
    static void Paint(GameObject root, TMP_Text text, bool textHas, float tr, float tg, float tb,
                      bool lineHas, float lr, float lg, float lb)
    {
        if (textHas && text != null)
        {
            Color c = text.color;
            // Only RGB changes; the existing alpha is kept so fades and transparency survive.
            text.color = new Color(tr, tg, tb, c.a);
        }

        if (!lineHas || root == null) return;

        // Passing true includes inactive children.
        Component[] images = root.GetComponentsInChildren(typeof(Graphic), true);
        for (int i = 0; i < images.Length; i++)
        {
            Graphic g = images[i] as Graphic;
            // Text components are left out here, so text colour comes only from the text
            // arguments.
            if (g == null || g is TMP_Text) continue;
            Color c = g.color;
            g.color = new Color(lr, lg, lb, c.a);
        }
    }

    // The colour one row should carry this frame, if the mode animates at all.
    static bool AnimatedColor(int idx, out float r, out float g, out float b)
    {
        r = g = b = 0f;

        // Environment takes priority: a row reacting to the game beats any generic mode.
        if (Mode == 3)
        {
            int e = idx * 4;
            // Mode 3 prefers an environment colour from SetEnv; otherwise it uses the inverse of
            // the stored text colour, e.g. baseline (0.2, 0.8, 1) becomes (0.8, 0.2, 0), and with
            // neither the row is left alone.
            if (_env[e] > 0.5f)
            {
                r = _env[e + 1]; g = _env[e + 2]; b = _env[e + 3];
                return true;
            }
            int s = idx * 8;
            if (_base[s] > 0.5f)
            {
                r = 1f - _base[s + 1]; g = 1f - _base[s + 2]; b = 1f - _base[s + 3];
                return true;
            }
            return false;
        }

        if (_start == 0L) _start = Stopwatch.GetTimestamp();
        // Seconds since _start scaled by Speed; with Speed 0, t stays 0 and the colour freezes.
        float t = (float)((Stopwatch.GetTimestamp() - _start) / (double)Stopwatch.Frequency) * Speed;

        // Each row's hue is offset by 0.08, so neighbouring rows show different colours at the
        // same moment.
        if (Mode == 1)      { Hsv(t + idx * 0.08f, out r, out g, out b); return true; }
        if (Mode == 2)      { RgbStep(t, out r, out g, out b);            return true; }
        return false;
    }

    // Plain rainbow: cycle the hue. Output already in 0..1, alpha handled by the caller.
    static void Hsv(float h, out float r, out float g, out float b)
    {
        // Keeps only the fractional part, so any hue wraps into 0..1. Example: h = 1.25 gives
        // 0.25, x = 1.5, sector 1, f = 0.5, so the colour is (0.5, 1, 0).
        h -= (float)Math.Floor(h);
        float x = h * 6f;
        int sector = (int)x;
        float f = x - sector;
        float q = 1f - f;

        // The modulo maps a sector of 6, which float rounding could produce, back to 0.
        switch (sector % 6)
        {
            case 0: r = 1f; g = f; b = 0f; break;
            case 1: r = q; g = 1f; b = 0f; break;
            case 2: r = 0f; g = 1f; b = f; break;
            case 3: r = 0f; g = q; b = 1f; break;
            case 4: r = f; g = 0f; b = 1f; break;
            default: r = 1f; g = 0f; b = q; break;
        }
    }

    // Hard on/off across R, G, B in turn.
    static void RgbStep(float t, out float r, out float g, out float b)
    {
        // Each colour holds for one third of a unit of t; t = 0.5 gives floor(1.5) = 1, so green.
        // The correction below keeps a negative t in 0..2.
        int phase = (int)Math.Floor(t * 3f) % 3;
        if (phase < 0) phase += 3;

        r = phase == 0 ? 1f : 0f;
        g = phase == 1 ? 1f : 0f;
        b = phase == 2 ? 1f : 0f;
    }

    // One row's baseline - what its text and panel colour are when no mode is active.
    public static void Row(GameObject root, TMP_Text text, bool textHas, float tr, float tg, float tb,
                           bool lineHas, float lr, float lg, float lb)
    {
        try
        {
            // Registering first gives the row a stable slot; the baseline is stored even when an
            // animated colour is painted, so Tick can restore it when Mode returns to 0.
            int idx = Register(root, text);
            int b = idx * 8;
            _base[b] = textHas ? 1f : 0f; _base[b + 1] = tr; _base[b + 2] = tg; _base[b + 3] = tb;
            _base[b + 4] = lineHas ? 1f : 0f; _base[b + 5] = lr; _base[b + 6] = lg; _base[b + 7] = lb;

            // An animated mode that has a colour this row should carry beats the stored one.
            float r, g, bb;
            if (Mode != 0 && AnimatedColor(idx, out r, out g, out bb))
            {
                Paint(root, text, true, r, g, bb, true, r, g, bb);
                _wasAnimated = true;
                return;
            }

            Paint(root, text, textHas, tr, tg, tb, lineHas, lr, lg, lb);
        }
        catch (Exception) { }
    }
    public static int RowCount() { return _count; }
    public static TMP_Text TextAt(int i) { return i >= 0 && i < _count ? _texts[i] : null; }

    // Environment colour for row i, used by mode 3 until cleared or the row is re-registered.
    public static void SetEnv(int i, float r, float g, float b)
    {
        // Out-of-range indexes are ignored.
        if (i < 0 || i >= _count) return;
        int e = i * 4;
        _env[e] = 1f; _env[e + 1] = r; _env[e + 2] = g; _env[e + 3] = b;
    }
    public static void ClearEnv()
    {
        // Clears the set flag of every row, so Mode 3 falls back to the inverted baseline.
        if (_env == null) return;
        for (int i = 0; i < _env.Length; i++) _env[i] = 0f;
    }

    static int Register(GameObject root, TMP_Text text)
    {
        // Arrays are created lazily on the first registration at the fixed capacity.
        if (_texts == null) { _roots = new GameObject[Max]; _texts = new TMP_Text[Max]; _base = new float[Max * 8]; _env = new float[Max * 4]; }

        for (int i = 0; i < _count; i++)
            if (ReferenceEquals(_texts[i], text)) { _roots[i] = root; return i; }

        // With all slots used, the slot defaults to 0 unless the loop below finds a slot whose
        // text is now null.
        int idx = _count < Max ? _count++ : 0;
        // If the list is somehow full, reuse a slot whose text has since been destroyed.
        for (int i = 0; i < _count && _count == Max; i++)
            if (_texts[i] == null) { idx = i; break; }

        _roots[idx] = root;
        _texts[idx] = text;
        // A newly taken slot starts without an environment colour.
        for (int e = 0; e < 4; e++) _env[idx * 4 + e] = 0f;
        return idx;
    }

    // Every active loot object, looked up once per frame and shared through the AppDomain.
    public static GrabbableObject[] Items()
    {
        try
        {
            AppDomain dom = AppDomain.CurrentDomain;
            int frame = Time.frameCount;

            object stamp = dom.GetData("UltimateScan.ItemsFrame");
            // The frame number and array are stored under shared AppDomain keys, so every caller
            // in the same frame reuses one FindObjectsOfType search.
            if (stamp is int && (int)stamp == frame)
            {
                GrabbableObject[] held = dom.GetData("UltimateScan.Items") as GrabbableObject[];
                if (held != null) return held;
            }

            GrabbableObject[] items = UnityEngine.Object.FindObjectsOfType<GrabbableObject>();
            dom.SetData("UltimateScan.ItemsFrame", frame);
            dom.SetData("UltimateScan.Items", items);
            return items;
        }
        catch (Exception)
        {
            // On any failure a fresh search is returned without caching.
            return UnityEngine.Object.FindObjectsOfType<GrabbableObject>();
        }
    }

    // A compiled getter reads the bool field directly instead of through FieldInfo.GetValue.
    static FieldInfo _field;
    /// <summary>
    /// Only one field's getter is cached; passing a different FieldInfo rebuilds it.
    /// </summary>
    static Func<object, bool> _getter;

    public static bool Fast(FieldInfo f, object o)
    {
        try
        {
            if (!ReferenceEquals(f, _field)) { _field = f; _getter = Build(f); }
            if (_getter != null) return _getter(o);
        }
        catch (Exception) { _getter = null; }

        return (bool)f.GetValue(o);
    }

    static Func<object, bool> Build(FieldInfo f)
    {
        try
        {
            // Static or non-bool fields get no getter, so Fast uses FieldInfo.GetValue for them.
            if (f.IsStatic || f.FieldType != typeof(bool)) return null;

            // The method is owned by the declaring type with visibility checks skipped, so private
            // fields can be read.
            DynamicMethod method = new DynamicMethod("UltimateScanGet", typeof(bool), new Type[] { typeof(object) }, f.DeclaringType, true);
            ILGenerator il = method.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Castclass, f.DeclaringType);
            il.Emit(OpCodes.Ldfld, f);
            il.Emit(OpCodes.Ret);
            return (Func<object, bool>)method.CreateDelegate(typeof(Func<object, bool>));
        }
        catch (Exception)
        {
            return null;
        }
    }

    // ---------------------------------------------------------------
    // Per-moon hiding: true when the current moon's name contains any
    // entry of the comma-separated list.
    // ---------------------------------------------------------------
    public static bool Hidden(string list)
    {
        // An empty or whitespace-only list hides nothing.
        if (list == null || list.Trim().Length == 0) return false;

        try
        {
            // The round type is looked up by name, so nothing happens when it cannot be found.
            Type roundType = Type.GetType("StartOfRound, Assembly-CSharp");
            if (roundType == null) return false;

            object round = Get(null, roundType, "Instance");
            if (round == null) return false;

            object level = Get(round, roundType, "currentLevel");
            if (level == null) return false;

            object planet = Get(level, level.GetType(), "PlanetName");
            string name = planet as string;
            if (name == null) return false;

            string[] entries = list.Split(',');
            for (int i = 0; i < entries.Length; i++)
            {
                string e = entries[i].Trim();
                // Matching is a case-insensitive substring test. For example, the list "beta,
                // ,alpha" with the name "Alpha Base" matches on "alpha", and the blank entry is
                // skipped.
                if (e.Length > 0 &&
                    name.IndexOf(e, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
        }
        catch (Exception) { }

        return false;
    }

    static object Get(object o, Type t, string name)
    {
        // A null target reads a static member. Fields are tried before properties, and the result
        // is null when neither exists.
        BindingFlags fl = BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic;

        FieldInfo f = t.GetField(name, fl);
        if (f != null) return f.GetValue(o);

        PropertyInfo p = t.GetProperty(name, fl);
        return p == null ? null : p.GetValue(o, null);
    }
}
