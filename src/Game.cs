using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace UltimateScan
{
    internal static class Rf
    // Field / property / method access that does not care which game version is installed.
    {
        private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.FlattenHierarchy;

        private static readonly Dictionary<string, Type> _types = new Dictionary<string, Type>();
        private static readonly Dictionary<Type, Dictionary<string, MemberInfo>> _members =
            new Dictionary<Type, Dictionary<string, MemberInfo>>();

        public static Type T(string name)
        {
            // Looked up once per name, then cached.
            Type t;
            // A null result is cached too, so a type absent from this game version is looked up
            // only once.
            if (_types.TryGetValue(name, out t)) { return t; }
            // Only the game's Assembly-CSharp assembly is searched.
            try { t = Type.GetType(name + ", Assembly-CSharp"); } catch (Exception) { t = null; }
            _types[name] = t;
            return t;
        }

        // Fields and properties on this exact type, and on its base classes too, ignoring case.
        private static MemberInfo Find(Type t, string name)
        {
            Dictionary<string, MemberInfo> cache;
            if (!_members.TryGetValue(t, out cache))
            {
                cache = new Dictionary<string, MemberInfo>();
                _members[t] = cache;
            }
            MemberInfo m;
            // Misses are cached as null as well. The key is the name exactly as passed, so
            // spellings that differ only in case get separate entries.
            if (cache.TryGetValue(name, out m)) { return m; }
            // At each level a field wins over a property, and a member on a derived class wins
            // over one on a base class.
            for (Type s = t; s != null && m == null; s = s.BaseType)
            {
                m = s.GetField(name, All | BindingFlags.IgnoreCase);
                if (m == null) { m = s.GetProperty(name, All | BindingFlags.IgnoreCase); }
            }
            cache[name] = m;
            return m;
        }

        public static object Get(object o, string name)
        {
            if (o == null) { return null; }
            try
            {
                MemberInfo m = Find(o.GetType(), name);
                FieldInfo f = m as FieldInfo;
                // Static fields are read with a null target.
                if (f != null) { return f.GetValue(f.IsStatic ? null : o); }
                PropertyInfo p = m as PropertyInfo;
                if (p != null) { return p.GetValue(o, null); }
            }
            catch (Exception) { }
            // A null object, a missing member and a failed read all give null, so callers cannot
            // tell them apart.
            return null;
        }

        public static bool Set(object o, string name, object value)
        {
            if (o == null) { return false; }
            try
            {
                MemberInfo m = Find(o.GetType(), name);
                FieldInfo f = m as FieldInfo;
                if (f != null) { f.SetValue(f.IsStatic ? null : o, value); return true; }
                PropertyInfo p = m as PropertyInfo;
                if (p != null) { p.SetValue(o, value, null); return true; }
            }
            catch (Exception) { }
            return false;
        }

        public static object Static(string typeName, string name)
        {
            Type t = T(typeName);
            if (t == null) { return null; }
            try
            {
                MemberInfo m = Find(t, name);
                FieldInfo f = m as FieldInfo;
                if (f != null) { return f.GetValue(null); }
                PropertyInfo p = m as PropertyInfo;
                if (p != null) { return p.GetValue(null, null); }
            }
            catch (Exception) { }
            return null;
        }

        // Singleton access (X.Instance). A destroyed Unity object reports null when asked.
        public static object Instance(string typeName)
        {
            object o = Static(typeName, "Instance");
            return Dead(o) ? null : o;
        }

        public static bool Bool(object o, string name, bool def) { object v = Get(o, name); return v is bool ? (bool)v : def; }
        public static int Int(object o, string name, int def) { object v = Get(o, name); return v is int ? (int)v : def; }
        /// <summary>
        /// An int value is widened, so an int-typed member can also be read as float.
        /// </summary>
        public static float Float(object o, string name, float def) { object v = Get(o, name); return v is float ? (float)v : (v is int ? (int)v : def); }

        // A Unity object can be destroyed without being null. Treat that as gone.
        public static bool Dead(object o)
        {
            if (o == null) { return true; }
            UnityEngine.Object u = o as UnityEngine.Object;
            // Unity's == reports a destroyed object as equal to null even though the reference is
            // not null, so the reference itself is checked as an object. Non-Unity objects count
            // as dead only when null.
            return (object)u != null && u == null;
        }

        // `args` are the arguments you actually have; declared parameters you leave off are
        // passed as their defaults.
        public static object Call(object o, string name, params object[] args)
        {
            if (o == null) { return null; }
            // Matching is by name and parameter count only. The first method, in reflection order,
            // whose unfilled parameters are all optional is the one invoked.
            foreach (MethodInfo mi in o.GetType().GetMethods(All))
            {
                if (mi.Name != name) { continue; }
                ParameterInfo[] ps = mi.GetParameters();
                if (ps.Length < args.Length) { continue; }
                object[] full = new object[ps.Length];
                bool ok = true;
                for (int i = 0; i < ps.Length; i++)
                {
                    if (i < args.Length) { full[i] = args[i]; }
                    else if (ps[i].IsOptional) { full[i] = ps[i].DefaultValue; }
                    else { ok = false; break; }
                }
                // Exceptions thrown by the invoked method are not caught here.
                if (ok) { return mi.Invoke(mi.IsStatic ? null : o, full); }
            }
            // Thrown when no method can take the given arguments, including when none has this
            // name.
            throw new MissingMethodException(o.GetType().Name, name);
        }
    }

    internal static class Game
    // Read-only snapshots of game state. Nothing here changes how the game behaves.
    {
        /// <summary>
        /// Null when there is no network manager or the local player has been destroyed.
        /// </summary>
        public static object Player() { object p = Rf.Instance("GameNetworkManager"); p = Rf.Get(p, "localPlayerController"); return Rf.Dead(p) ? null : p; }
        public static object Round() { return Rf.Instance("StartOfRound"); }

        public static bool PlayerInShip()
        {
            object pc = Player();
            return pc != null && Rf.Bool(pc, "isInHangarShipRoom", false);
        }

        /// <summary>
        /// With no StartOfRound instance this reports orbit, so missing state is never taken as
        /// landed.
        /// </summary>
        public static bool InOrbit() { return Rf.Bool(Round(), "inShipPhase", true); }
        public static bool Landed() { object sor = Round(); return sor != null && Rf.Bool(sor, "shipHasLanded", false); }
        public static bool Leaving() { object sor = Round(); return sor != null && Rf.Bool(sor, "shipIsLeaving", false); }

        public static bool IsHost()
        {
            object hud = Rf.Instance("HUDManager");
            return hud != null && Rf.Bool(hud, "IsServer", false);
        }

        public static string MoonName()
        {
            object sor = Round();
            object level = sor == null ? null : Rf.Get(sor, "currentLevel");
            if (level == null) { return string.Empty; }
            string planet = Rf.Get(level, "PlanetName") as string ?? string.Empty;
            string scene = Rf.Get(level, "sceneName") as string ?? string.Empty;
            return planet + " " + scene;
        }

        // levelID 3, or a name mentioning Gordion, counts as the Company.
        public static bool AtCompany()
        {
            object sor = Round();
            object level = sor == null ? null : Rf.Get(sor, "currentLevel");
            if (level == null) { return false; }
            if (Rf.Int(level, "levelID", -1) == 3) { return true; }
            return MoonName().IndexOf("Gordion", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // The Company and Galetry are excluded.
        public static bool ExcludedMoon()
        {
            object sor = Round();
            object level = sor == null ? null : Rf.Get(sor, "currentLevel");
            if (level == null) { return false; }
            if (Rf.Int(level, "levelID", -1) == 3) { return true; }   // the Company itself
            string s = MoonName();
            return s.IndexOf("Gordion", StringComparison.OrdinalIgnoreCase) >= 0
                || s.IndexOf("Galetry", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Minutes of the work day so far and the clock in minutes since midnight (the day
        // starts at 06:00), or false if the clock is not usable yet.
        public static bool DayMinutes(out float elapsed, out float clock)
        {
            elapsed = clock = 0f;
            object tod = Rf.Instance("TimeOfDay");
            if (tod == null) { return false; }
            float t = Rf.Float(tod, "currentDayTime", -1f);
            float total = Rf.Float(tod, "totalTime", -1f);
            int hours = Rf.Int(tod, "numberOfHours", -1);
            // If any of the three values is missing or not positive, the clock is unusable. This
            // also keeps totalTime from being zero as a divisor.
            if (t < 0f || total <= 0f || hours <= 0) { return false; }
            // Example: currentDayTime 450 of totalTime 900 over 18 hours gives 540 minutes elapsed
            // and a clock of 900, that is 15:00.
            elapsed = (t / total) * 60f * hours;   // mins
            clock = elapsed + 360f;                // mins since midnight
            return true;
        }
    }
}
