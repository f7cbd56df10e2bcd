using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;

namespace UltimateScan;

/// <summary>
/// Static state shared by the landing hook, the per-frame Update and the chat commands; the
/// per-session toggles override the config values.
/// </summary>
internal static class AutoScan
{
    /// <summary>
    /// The settings this works with.
    /// </summary>
    public static bool ChatAutoScan;
    public static bool AutoCruiserScan;
    public static string FinalFormat = DefaultFinalFormat;
    public static bool FinalScanSetting = true;
    public static string IntervalScan = string.Empty;
    public static string CruiserIntervalScan = string.Empty;
    public static string ScanFormat = string.Empty;
    public static string CruiserFormat = string.Empty;
    public static string AnnounceColor = "#FFFF00";
    /// <summary>"Day start scan" in the config: one scan once the whole level
    /// has finished generating and the loot count has settled.</summary>
    public static bool DayStart;
    public static bool ScanBodies;
    /// <summary>
    /// Seconds from arming to the first day start count; negative values act as zero, and clients
    /// add ClientExtraDelay on top.
    /// </summary>
    public static float DayStartDelay = 2.5f;
    public static float ClientExtraDelay = 3f;

    /// <summary>Monotonic seconds since mod load; for deadlines and rate limits only.</summary>
    private static readonly Stopwatch Clock = Stopwatch.StartNew();

    /// <summary>
    /// Starts far in the past so the "more than 10 s since the hook" test in Update holds until a
    /// landing is hooked.
    /// </summary>
    private static double _hookAt = -100;
    private static int _lastFrame = -1;
    /// <summary>
    /// Starts true so the first frame off orbit resets the day state.
    /// </summary>
    private static bool _wasOrbit = true;
    /// <summary>
    /// Negative means no clock reading yet; Schedule then only records the next reading and posts
    /// nothing.
    /// </summary>
    private static float _lastElapsed = -1;

    public struct Totals
    {
        public int InAmt, OutAmt, InVal, OutVal;
    }

    /// <summary>Per-player overrides from the / commands; EndSession clears them.</summary>
    public static bool? SessionScan;
    public static bool? SessionCruiser;
    public static bool? SessionFinal;
    /// <summary>
    /// A session value set by a command wins; null falls back to the config setting.
    /// </summary>
    public static bool FinalScanOn { get { return SessionFinal ?? FinalScanSetting; } }
    public static bool ScanOn => SessionScan ?? ChatAutoScan;
    public static bool CruiserOn => SessionCruiser ?? AutoCruiserScan;

    private static bool _wasLeaving;
    private static bool _finalDone;

    public const string DefaultFinalFormat = "<nobr>Collected: {collectedamount}/{totalamount}</nobr> <nobr>Value: {collectedvalue}/{totalvalue}</nobr>";
    public const string CruiserUnavailable = "Cruiser Unavailable";

    private static double Now()
    {
        return Clock.Elapsed.TotalSeconds;
    }

    // ------------------------------------------------------------------
    // Pure core: schedule parsing, crossing detection, formatting.
    // ------------------------------------------------------------------

    /// <summary>Splits "8:30pm,21:00,2" into absolute times (times after
    /// 06:00 belong to the day the ship lands; earlier ones to the next day) and
    /// recurring steps in hours.</summary>
    public static void ParseSchedule(string text, List<float> times, List<float> steps,
        List<string> bad)
    {
        times.Clear();
        steps.Clear();
        if (text == null) return;
        foreach (var raw in text.Split(','))
        {
            string token = raw.Trim().ToLowerInvariant();
            // Empty tokens from ",," or a trailing comma are skipped without being reported as
            // bad.
            if (token.Length == 0) continue;
            var ampm = Regex.Match(token, @"^(\d{1,2})(?::(\d{2}))?\s*(am|pm)$");
            if (ampm.Success)
            {
                // % 12 turns 12am into 0 and, with the pm shift, 12pm into 12; "8:30pm" gives
                // 20*60+30 = 1230 minutes.
                int hour = int.Parse(ampm.Groups[1].Value, CultureInfo.InvariantCulture) % 12;
                int minute = ampm.Groups[2].Success ? int.Parse(ampm.Groups[2].Value, CultureInfo.InvariantCulture) : 0;
                if (ampm.Groups[3].Value == "pm") hour += 12;
                float mins = hour * 60 + minute;
                // Before 06:00 (360 minutes) means the next day: "2am" is 120 + 1440 = 1560.
                if (mins < 360) mins += 1440;
                times.Add(mins);
                continue;
            }
            var clock = Regex.Match(token, @"^(\d{1,2}):(\d{2})$");
            if (clock.Success)
            {
                float mins = int.Parse(clock.Groups[1].Value, CultureInfo.InvariantCulture) * 60
                    + int.Parse(clock.Groups[2].Value, CultureInfo.InvariantCulture);
                if (mins < 360) mins += 1440;
                times.Add(mins);
                continue;
            }
            float hours;
            // A bare positive number is a recurring step in hours; zero, negatives and anything
            // unreadable go to bad when it is given, and are dropped.
            if (float.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out hours) && hours > 0)
                steps.Add(hours);
            else
                bad?.Add(raw.Trim());
        }
    }

    /// <summary>Number of schedule points (absolute times and recurring steps)
    /// crossed going from one in-game instant to the next, where minutes are
    /// measured relative to the day the ship lands.</summary>
    public static int Crossed(List<float> times, List<float> steps, float lastElapsed, float elapsed)
    {
        // Counts every point crossed, but callers only test for more than zero, so several points
        // in one frame produce one post.
        int n = 0;
        // Elapsed minutes count from 06:00 of the landing day; adding 360 puts them on the scale
        // of the parsed times, so elapsed 870 is clock 1230 (8:30pm).
        float lastClock = lastElapsed + 360f;
        float clock = elapsed + 360f;
        foreach (float t in times)
            if (lastClock < t && clock >= t) n++;
        foreach (float h in steps)
        {
            double period = h * 60;
            // Steps count from elapsed 0: a 2-hour step is a 120-minute period, and going from 110
            // to 125 crosses floor 0 to 1.
            if (Math.Floor(elapsed / period) > Math.Floor(lastElapsed / period))
                n++;
        }
        return n;
    }

    private static string Fmt(string format, params string[] kv)
    {
        // A typed "\n" in the config becomes a real line break.
        string s = (format ?? string.Empty).Replace("\\n", "\n");
        for (int i = 0; i + 1 < kv.Length; i += 2)
            s = Regex.Replace(s, Regex.Escape("{" + kv[i] + "}"), kv[i + 1].Replace("$", "$$"), RegexOptions.IgnoreCase);
        return s;
    }

    public static string ScanText(string format, int inAmt, int outAmt, int inVal, int outVal)
    {
        return Fmt(format, "insideamount", inAmt.ToString(), "outsideamount", outAmt.ToString(),
            "insidevalue", inVal.ToString(), "outsidevalue", outVal.ToString());
    }

    public static string CruiserText(string format, int cruiserValue, int moonValue, int cruiserCount, int moonCount)
    {
        return Fmt(format, "insidecruiseramount", cruiserValue.ToString(),
            "totalinterior", moonValue.ToString(),
            "Cruiseramount", cruiserCount.ToString(),
            "TotalinteriorCount", moonCount.ToString());
    }

    // ------------------------------------------------------------------
    // Counting and chat (reads the game's fields directly).
    // ------------------------------------------------------------------

    private static Type _bodyType;

    private static bool IsBody(object g)
    {
        // While the lookup gives null it is retried on every call, and nothing counts as a body.
        if (_bodyType == null) _bodyType = Rf.T("RagdollGrabbableObject");
        return _bodyType != null && _bodyType.IsInstanceOfType(g);
    }

    /// <summary>The height above which scrap counts as outside: the average
    /// height of the exit points of the building's entrance teleports, plus 100;
    /// -100 when no entrance is found.</summary>
    public static float OutsideHeight()
    {
        try
        {
            var entranceType = Rf.T("EntranceTeleport");
            var mi = entranceType == null ? null :
                typeof(UnityEngine.Object).GetMethod("FindObjectsOfType", new[] { typeof(Type) });
            var teles = mi == null ? null : mi.Invoke(null, new object[] { entranceType }) as Array;
            float sum = 0; int count = 0;
            if (teles != null)
            {
                foreach (object t in teles)
                {
                    // Only teleports flagged as building entrances count; others are skipped.
                    if (!Rf.Bool(t, "isEntranceToBuilding", false)) continue;
                    var ep = Rf.Get(t, "exitPoint") as Transform;
                    if (ep == null) continue;
                    sum += ep.position.y; count++;
                }
            }
            // Exits at y -200 and -220 average -210, giving a threshold of -110; scrap at or below
            // it can count as inside.
            if (count > 0) return sum / count + 100f;
        }
        catch (Exception) { }
        // Also reached when any step throws or no entrance exists.
        return -100f;
    }

    private static bool _fieldsLooked;
    private static FieldInfo _deactivated, _inFactory;

    private static void LookFields()
    {
        // Runs once even if the lookup fails; a missing field then just skips its check.
        if (_fieldsLooked) return;
        _fieldsLooked = true;
        try
        {
            var all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            _deactivated = typeof(GrabbableObject).GetField("deactivated", all);
            _inFactory = typeof(GrabbableObject).GetField("isInFactory", all);
        }
        catch (Exception) { }
    }

    private static bool Countable(GrabbableObject g)
    {
        if (g == null || g.itemProperties == null || !g.itemProperties.isScrap || g.itemUsedUp)
            return false;
        // A scrap item that is used up, deactivated, or a body while ScanBodies is off is never
        // counted anywhere.
        if (_deactivated != null && UltimateStyle.Fast(_deactivated, g))
            return false;
        if (!ScanBodies && IsBody(g))
            return false;
        return true;
    }

    public static Totals Count()
    {
        var t = new Totals();
        LookFields();
        var items = UnityEngine.Object.FindObjectsOfType<GrabbableObject>();
        var ship = GameObject.Find("Environment/HangarShip");
        var vehicles = Vehicles();
        float outsideTop = OutsideHeight();
        for (int i = 0; i < items.Length; i++)
        {
            var g = items[i];
            if (!Countable(g)) continue;
            // Scrap in the ship is left out of both inside and outside.
            if (g.isInShipRoom || (ship != null && g.transform.IsChildOf(ship.transform)))
                continue; // inside the hangar ship
            bool inVehicle = false;
            for (int v = 0; v < vehicles.Length && !inVehicle; v++)
                inVehicle = g.transform.IsChildOf(vehicles[v].transform);
            if (inVehicle) continue; // counted as Cruiser loot, not as inside or outside

            // If isInFactory can't be found, every item is taken as inside and only the height
            // decides.
            bool inside = _inFactory == null || UltimateStyle.Fast(_inFactory, g);
            // Inside needs both the flag and a height at or below the threshold; everything else
            // counts as outside.
            bool scanInside = inside && g.transform.position.y <= outsideTop;
            if (scanInside) { t.InAmt++; t.InVal += g.scrapValue; }
            else { t.OutAmt++; t.OutVal += g.scrapValue; }
        }
        return t;
    }

    /// <summary>
    /// The type is resolved at run time; on absence or failure the array is empty, so callers'
    /// vehicle loops do nothing.
    /// </summary>
    private static Component[] Vehicles()
    {
        try
        {
            var vt = Rf.T("VehicleController");
            var mi = vt == null ? null
                : typeof(UnityEngine.Object).GetMethod("FindObjectsOfType", new[] { typeof(Type) });
            var arr = mi == null ? null : mi.Invoke(null, new object[] { vt }) as Array;
            if (arr == null) return new Component[0];
            var comps = new Component[arr.Length];
            for (int i = 0; i < comps.Length; i++) comps[i] = (Component)arr.GetValue(i);
            return comps;
        }
        catch (Exception) { return new Component[0]; }
    }

    /// <summary>Cruiser numbers from Cruiser Scrap Counter's loot tracker, when
    /// that mod is loaded. False (so the caller reports "Cruiser Unavailable")
    /// when the tracker or a Cruiser is missing, or the tracker disables the
    /// current moon.</summary>
    private static bool CruiserNumbers(out int cv, out int mv, out int cc, out int mc)
    {
        cv = mv = cc = mc = 0;
        if (CruiserAsm == null) return false;
        var lt = CruiserAsm.GetType("CruiserScrapCounter.LootTracker");
        if (lt == null) return false;
        const BindingFlags f = BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
        var isDisabled = lt.GetMethod("IsDisabledMoon", f);
        var count = lt.GetMethod("Count", f);
        // A disabled moon reports unavailable before any Cruiser lookup.
        if (isDisabled != null && (bool)isDisabled.Invoke(null, null)) return false;

        var vt = Rf.T("VehicleController");
        if (vt == null) return false;
        var mi = typeof(UnityEngine.Object).GetMethod("FindObjectOfType", new[] { typeof(Type) });
        object vc = mi == null ? null : mi.Invoke(null, new object[] { vt });
        // No Cruiser on the level means unavailable.
        if (Rf.Dead(vc)) return false;
        // The out parameters come back through this array, so the results are read from slots 1 to
        // 4 after the call.
        var args = new object[] { vc, 0, 0, 0, 0 };
        count.Invoke(null, args);
        // Slot order is Cruiser value, Cruiser count, moon value, moon count.
        cv = (int)args[1]; cc = (int)args[2]; mv = (int)args[3]; mc = (int)args[4];
        return true;
    }

    /// <summary>Shows text in this client's own chat; nothing reaches other players.</summary>
    public static void Notice(string message)
    {
        try
        {
            // Its own toggle, so local notices alternate independently of broadcast messages.
            bool flip = _noticeFlip;
            _noticeFlip = !_noticeFlip;
            Rf.Call(Rf.Instance("HUDManager"), "AddChatMessage", Decorate(message, flip));
        }
        catch (Exception) { }
    }

    /// <summary>Runs a / chat command ("scan" or "cruiser"); returns an error to
    /// show the player, or null when the report was sent.</summary>
    public static string RunCommand(string cmd)
    {
        // Allowed while landed or while leaving, never in orbit.
        if (Game.InOrbit() || (!Game.Landed() && !Game.Leaving())) return "The ship is not on a moon.";

        if (cmd == "scan")
        {
            if (Game.ExcludedMoon()) return "There is no scrap to scan on this moon.";
            var t = Count();
            return Send(ScanText(ScanFormat, t.InAmt, t.OutAmt, t.InVal, t.OutVal))
                ? null : "The message could not be sent.";
        }

        // Any command other than "scan" is taken as the Cruiser report.
        int cv, mv, cc, mc;
        if (!CruiserNumbers(out cv, out mv, out cc, out mc)) return CruiserUnavailable;
        return Send(CruiserText(CruiserFormat, cv, mv, cc, mc))
            ? null : "The message could not be sent.";
    }

    /// <summary>Accepts "#RRGGBB" or "RRGGBB"; returns "#RRGGBB" or null when invalid.</summary>
    public static string NormalizeColor(string hex)
    {
        if (hex == null) return null;
        hex = hex.Trim().TrimStart('#');
        // The 8-digit form with alpha is also accepted and kept.
        if (hex.Length != 6 && hex.Length != 8) return null;
        foreach (char c in hex) if (!Uri.IsHexDigit(c)) return null;
        return "#" + hex.ToUpperInvariant();
    }

    /// <summary>Wraps the message in the given color. An invalid color returns
    /// the text unchanged.</summary>
    public static string Colorize(string message, string hex)
    {
        string color = NormalizeColor(hex);
        return color == null ? message : "<color=" + color + ">" + message + "</color>";
    }

    /// <summary>The same color with the lowest bit of blue flipped, so the
    /// alternating announcement never repeats an identical message back to back.</summary>
    public static string FlipBlue(string color)
    {
        // Needs a normalized color: characters 5 and 6 are the blue pair, so "#FFFF00" becomes
        // "#FFFF01"; any alpha after them is kept.
        byte b = Convert.ToByte(color.Substring(5, 2), 16);
        return color.Substring(0, 5) + (b ^ 1).ToString("X2") + color.Substring(7);
    }

    /// <summary>Colors an announcement with the mod's Announce Color; every
    /// other announcement goes out in a barely different shade, so consecutive
    /// identical messages still differ.</summary>
    public static string Decorate(string message)
    {
        bool flip = _flip;
        _flip = !_flip;
        return Decorate(message, flip);
    }

    /// <summary>Same, with the shade stated by the caller, so a message echoed
    /// only for the host's own eyes can keep matching the broadcast one.</summary>
    public static string Decorate(string message, bool flip)
    {
        string color = NormalizeColor(AnnounceColor);
        // "Announce Color" empty: never color the announcement, but keep the
        // alternating shade so identical consecutive messages still differ.
        if (color == null) return flip ? "<alpha=#FE>" + message + "<alpha=#FF>" : message;
        return "<color=" + (flip ? FlipBlue(color) : color) + ">" + message + "</color>";
    }

    /// <summary>Posts to all players' chat from the server: HUDManager's
    /// AddTextMessageServerRpc broadcast, with AddTextToChatOnServer as the fallback.</summary>
    public static bool Send(string message)
    {
        try
        {
            var hud = Rf.Instance("HUDManager");
            if (hud == null) return false;
            // Decorated only after the HUD is found, so the shade toggles only for messages that
            // are actually attempted.
            message = Decorate(message);
            try
            {
                Rf.Call(hud, "AddTextMessageServerRpc", message);
            }
            catch (MissingMethodException)
            {
                Rf.Call(hud, "AddTextToChatOnServer", message, -1);
            }
            return true;
        }
        catch (Exception e)
        {
            // Reports the inner exception when there is one, which is where a reflected call puts
            // the real cause.
            Warn?.Invoke("Could not send the chat message: " + (e.InnerException ?? e).Message);
            return false;
        }
    }

    public static Assembly CruiserAsm;
    public static Action<string> Info;
    public static Action<string> Warn;

    public static bool HookInstalled;

    /// <summary>Hooks the landing: patches StartOfRound.openingDoorsSequence with
    /// OnLanding through the given Harmony patch method.</summary>
    public static void Install(object harmony, MethodInfo patch, Type harmonyMethodType)
    {
        try
        {
            Type sor = Rf.T("StartOfRound");
            MethodInfo opening = null;
            if (sor != null)
                foreach (var m in sor.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
                    if (m.Name == "openingDoorsSequence") { opening = m; break; }
            if (opening == null) throw new MissingMethodException("StartOfRound.openingDoorsSequence");

            // The argument array is sized to the patch method; slot 0 is the target and slot 2 is
            // the postfix, as in Harmony's Patch, and the rest stay null.
            var args = new object[patch.GetParameters().Length];
            args[0] = opening;
            args[2] = Activator.CreateInstance(harmonyMethodType,
                typeof(AutoScan).GetMethod("OnLanding", BindingFlags.Static | BindingFlags.NonPublic));
            patch.Invoke(harmony, args);
            HookInstalled = true;
        }
        catch (Exception e)
        {
            // Without the hook, Update arms the day start scan on the first frame off orbit.
            Warn?.Invoke("AutoScan: landing hook unavailable (" + (e.InnerException ?? e).Message + "); the delay counts from leaving orbit instead.");
        }
    }

    private static void OnLanding()
    {
        ArmDayStart();
    }

    /// <summary>Arms a day start scan and records the baseline; the settle delay
    /// is observed through timestamps so a slow frame rate can't eat it.</summary>
    public static void ArmDayStart()
    {
        // Seeds both the 10 s orbit grace in Update and the day start delay.
        _hookAt = Now();
        _armedAt = _hookAt;
        // Zero so the first readiness check isn't throttled.
        _readyCheckAt = 0;
        _haveLast = false;
        // Cleared so Update's orbit-exit branch doesn't rerun and reset the armed state.
        _wasOrbit = false;
        _dayDone = false;
        _dayArmed = true;
        TakeBaseline();
    }

    /// <summary>Runs at most once per rendered frame.</summary>
    public static void Update()
    {
        int frame = Time.frameCount;
        // Several callers may invoke this in one frame; only the first does any work.
        if (frame == _lastFrame) return;
        _lastFrame = frame;
        try
        {
            // Final scan and baseline run before the settings check, so they work even with every
            // scan off.
            CheckFinal();
            CheckBaseline();
            if (!ScanOn && !CruiserOn && !DayStart) { _dayArmed = false; return; }
            object round = Game.Round();
            if (round == null) { _wasOrbit = true; _dayArmed = false; _lastElapsed = -1; return; }

            bool orbit = Game.InOrbit();
            // Within 10 s of the landing hook orbit is ignored, so a hook that fires while the
            // game still reports orbit isn't undone at once.
            if (orbit && Now() - _hookAt > 10) { _dayArmed = false; _lastElapsed = -1; _wasOrbit = true; return; }
            if (orbit) return;

            if (_wasOrbit)
            {
                _wasOrbit = false;
                _dayDone = false;
                _haveLast = false;
                _lastElapsed = -1;
                // Only without the landing hook is the day start scan armed here.
                if (!HookInstalled) { _dayArmed = true; _armedAt = Now(); }
            }
            // Nothing scheduled runs while leaving; the final scan handles departure.
            if (Game.Leaving()) return;
            if (Game.ExcludedMoon())
            {
                _dayDone = true;
                _dayArmed = false;
                return;
            }
            if (DayStart && _dayArmed && !_dayDone) DayStartScan();
            // Clients run the schedule only with one of their own session toggles on.
            if (Game.Landed() && (Game.IsHost() || SessionScan == true || SessionCruiser == true))
                Schedule();
        }
        catch (Exception e)
        {
            // One warning per mod load, shared with the unreadable clock warning.
            if (Warn != null && !_clockWarned) { _clockWarned = true; Warn("Auto scan error: " + e.Message); }
        }
    }

    // ------- day start scan -------

    private static bool _dayArmed, _dayDone;
    private static double _armedAt;
    private static double _readyCheckAt;
    private static Totals _lastTotals;
    private static bool _haveLast;
    private static double _stableSince;

    private static void DayStartScan()
    {
        double now = Now();
        // Host 2.5 s; a client adds 3 s, so 5.5 s with the defaults.
        double wait = Math.Max(0f, DayStartDelay) + (Game.IsHost() ? 0 : Math.Max(0f, ClientExtraDelay));
        if (now - _armedAt < wait) return;
        if (now < _readyCheckAt) return;
        // Until the ship has landed, wait up to 25 more seconds.
        if (!Game.Landed() && now - _armedAt < wait + 25) return;
        // The count is checked at most every 0.3 s.
        _readyCheckAt = now + 0.3;

        // The level must have finished generating.
        object dcg = Rf.Get(Rf.Instance("RoundManager"), "dungeonCompletedGenerating");
        // A flag that can't be read as a bool doesn't block the scan.
        if (dcg is bool && !(bool)dcg) return;

        var t = Count();
        // Stable means two checks at least 0.3 s apart gave identical totals; the first check only
        // records.
        bool stable = _haveLast && t.InAmt == _lastTotals.InAmt && t.OutAmt == _lastTotals.OutAmt
            && t.InVal == _lastTotals.InVal && t.OutVal == _lastTotals.OutVal;
        if (!stable) { _lastTotals = t; _haveLast = true; _stableSince = now; return; }
        // An empty level still waits up to 20 s more in case loot spawns late.
        if (t.InAmt == 0 && t.OutAmt == 0 && now - _armedAt < wait + 20) return;

        _dayDone = true;
        _dayArmed = false;
        // Host: sent to everyone's chat. Client: shown in this player's own chat only.
        string msg = ScanText(ScanFormat, t.InAmt, t.OutAmt, t.InVal, t.OutVal);
        if (Game.IsHost())
        {
            if (Send(msg)) Info?.Invoke("Day start scan sent: " + msg);
        }
        else
        {
            Notice(msg);
            Info?.Invoke("Day start scan shown in your chat: " + msg);
        }
    }

    // ------- timed scan -------

    private static readonly List<float> Times = new List<float>();
    private static readonly List<float> Steps = new List<float>();
    private static readonly List<float> CTimes = new List<float>();
    private static readonly List<float> CSteps = new List<float>();

    private static string _parsedFrom;
    private static string _parsedCruiserFrom;
    private static bool _clockWarned;

    public static void ResetForTests()
    {
        HookInstalled = false;
        _flip = false;
        _hookAt = -100;
        _lastFrame = -1;
        _wasOrbit = true;
        _dayArmed = _dayDone = false;
        _haveLast = false;
        _lastElapsed = -1;
        _parsedFrom = null;
        ClientExtraDelay = 3;
        SessionScan = SessionCruiser = null;
        SessionFinal = null;
        FinalScanSetting = true;
        FinalFormat = DefaultFinalFormat;
        _wasLeaving = false;
        _finalDone = false;
        _parsedCruiserFrom = null;
        _baseline.Clear();
        _baselineSet = false;
    }

    private static void Schedule()
    {
        bool host = Game.IsHost();
        // Clients follow only their own session toggles, never the config.
        bool scanning = host ? ScanOn : (SessionScan ?? false);
        bool cruising = host ? CruiserOn : (SessionCruiser ?? false);
        if (!scanning && !cruising) return;

        float elapsed, clock;
        if (!Game.DayMinutes(out elapsed, out clock))
        {
            if (!_clockWarned && Warn != null) { _clockWarned = true;
                Warn("The in-game clock could not be read: scheduled scans are off."); }
            return;
        }

        // A first reading, or the clock going backwards on a new day, only resets the reference.
        if (_lastElapsed < 0 || elapsed < _lastElapsed) { _lastElapsed = elapsed; return; }
        string interval = IntervalScan ?? string.Empty;
        string cruiserInterval = CruiserIntervalScan ?? string.Empty;
        // Reparsed only when the config text changes; invalid tokens are dropped silently.
        if (interval != _parsedFrom)
        {
            _parsedFrom = interval;
            ParseSchedule(interval, Times, Steps, null);
        }
        if (cruiserInterval != _parsedCruiserFrom)
        {
            _parsedCruiserFrom = cruiserInterval;
            ParseSchedule(cruiserInterval, CTimes, CSteps, null);
        }
        float prev = _lastElapsed;
        // Advanced before counting, so a failure while posting doesn't refire the same point next
        // frame.
        _lastElapsed = elapsed;
        if (scanning && Crossed(Times, Steps, prev, elapsed) > 0)
        {
            var t = Count();
            Post(ScanText(ScanFormat, t.InAmt, t.OutAmt, t.InVal, t.OutVal));
        }
        int cv, mv, cc, mc;
        // When Cruiser numbers are unavailable, a scheduled Cruiser report is skipped silently.
        if (cruising && Crossed(CTimes, CSteps, prev, elapsed) > 0
            && CruiserNumbers(out cv, out mv, out cc, out mc))
            Post(CruiserText(CruiserFormat, cv, mv, cc, mc));
    }

    // ------------------------------------------------------------------
    // Final scan: how much of the scrap found this day is in the ship or a
    // magneted Cruiser when the ship starts leaving.
    // ------------------------------------------------------------------

    /// <summary>Scrap that was already in the ship or a Cruiser when the
    /// baseline was taken, as instance ids; the final scan leaves it out.</summary>
    private static readonly HashSet<int> _baseline = new HashSet<int>();
    private static bool _baselineSet;

    /// <summary>Whether a Cruiser is magneted to the ship: its magnetedToShip
    /// flag, or else whether it is parented to the ship.</summary>
    private static bool Magneted(Component car, GameObject ship)
    {
        object m = Rf.Get(car, "magnetedToShip");
        // A readable flag wins; the parent check is used only when it isn't a bool.
        if (m is bool) return (bool)m;
        return ship != null && car.transform.IsChildOf(ship.transform);
    }

    private static void CheckBaseline()
    {
        // Cleared in orbit, so a fresh baseline is taken on the first frame after leaving orbit.
        if (Game.InOrbit()) { _baselineSet = false; return; }
        if (!_baselineSet) TakeBaseline();
    }

    /// <summary>Records the scrap already in the ship or a Cruiser right now,
    /// so the final scan counts only what was found afterwards.</summary>
    private static void TakeBaseline()
    {
        try
        {
            _baseline.Clear();
            LookFields();
            var items = UnityEngine.Object.FindObjectsOfType<GrabbableObject>();
            var ship = GameObject.Find("Environment/HangarShip");
            var vehicles = Vehicles();
            for (int i = 0; i < items.Length; i++)
            {
                var g = items[i];
                if (!Countable(g)) continue;
                bool inShip = g.isInShipRoom || (ship != null && g.transform.IsChildOf(ship.transform));
                for (int v = 0; !inShip && v < vehicles.Length; v++)
                    inShip = g.transform.IsChildOf(vehicles[v].transform);
                // Instance ids, so items are matched within this session only.
                if (inShip) _baseline.Add(g.GetInstanceID());
            }
            _baselineSet = true;
        }
        catch (Exception) { _baselineSet = false; }
    }

    public static void FinalNumbers(out int collectedAmt, out int totalAmt, out int collectedVal, out int totalVal, out int cars, out int magneted)
    {
        collectedAmt = totalAmt = collectedVal = totalVal = cars = magneted = 0;
        LookFields();
        var items = UnityEngine.Object.FindObjectsOfType<GrabbableObject>();
        var ship = GameObject.Find("Environment/HangarShip");
        var vehicles = Vehicles();
        bool[] mg = new bool[vehicles.Length];
        cars = vehicles.Length;
        for (int v = 0; v < vehicles.Length; v++)
        {
            mg[v] = Magneted(vehicles[v], ship);
            if (mg[v]) magneted++;
        }
        for (int i = 0; i < items.Length; i++)
        {
            var g = items[i];
            // Baseline items are left out of both the total and the collected numbers.
            if (!Countable(g) || _baseline.Contains(g.GetInstanceID())) continue;
            bool inVehicle = false, held = false;
            for (int v = 0; v < vehicles.Length && !inVehicle; v++)
                if (g.transform.IsChildOf(vehicles[v].transform)) { inVehicle = true; held = mg[v]; }
            if (!held)
                held = g.isInShipRoom || (ship != null && g.transform.IsChildOf(ship.transform));
            totalAmt++; totalVal += g.scrapValue;
            // With 10 new items and 6 in the ship or a magneted Cruiser, this gives 6/10.
            if (held) { collectedAmt++; collectedVal += g.scrapValue; }
        }
    }

    public static string FinalText(string format, int collectedAmt, int totalAmt, int collectedVal, int totalVal)
    {
        return Fmt(format, "collectedamount", collectedAmt.ToString(), "totalamount", totalAmt.ToString(),
            "collectedvalue", collectedVal.ToString(), "totalvalue", totalVal.ToString());
    }

    private static void CheckFinal()
    {
        bool nowLeaving = Game.Leaving() && !Game.InOrbit();
        // Leaving ended, so the next departure can fire again.
        if (!nowLeaving) { _wasLeaving = false; _finalDone = false; return; }
        // Fires only on the first leaving frame.
        if (_wasLeaving) return;
        _wasLeaving = true;
        FireFinal();
    }

    /// <summary>Posts the final scan once per departure while FinalScan is on.</summary>
    public static void FireFinal()
    {
        try
        {
            if (_finalDone) return;
            if (!FinalScanOn || Game.InOrbit()) return;
            // Marked done before the moon check, so an excluded moon also ends this departure's
            // scan.
            _finalDone = true;
            if (Game.ExcludedMoon()) return;
            int ca, ta, cv, tv, cc, mg;
            FinalNumbers(out ca, out ta, out cv, out tv, out cc, out mg);
            Info?.Invoke("Final scan: collected " + ca + "/" + ta + ", value " + cv + "/" + tv + ", Cruisers " + cc + " (magneted " + mg + ").");
            // No new scrap that day: logged, but nothing is posted.
            if (ta == 0) return;
            Post(FinalText(FinalFormat, ca, ta, cv, tv));
        }
        catch (Exception) { }
    }

    public static string SetFinal(bool? want)
    {
        // Null toggles the current effective value.
        bool on = want ?? !FinalScanOn;
        SessionFinal = on;
        return on ? "FinalScan on" + (Game.IsHost() ? string.Empty : " (your own chat only)")
            + ": the final stats are sent when the ship starts leaving." : "FinalScan off.";
    }

    public static void EndSession()
    {
        SessionScan = SessionCruiser = null;
        SessionFinal = null;
        _wasLeaving = false;
        _finalDone = false;
    }

    private static void Post(string msg)
    {
        // The host broadcasts to everyone; a client sees it only in its own chat.
        if (Game.IsHost()) Send(msg);
        else Notice(msg);
    }

    private static bool _flip;
    private static bool _noticeFlip;

    private static string Describe(string cfg)
    {
        // "2" reads better as "every 2 hours" than a bare 2.
        cfg = (cfg ?? string.Empty).Trim();
        int h;
        // Only whole positive numbers are rephrased; "1.5" or "8pm" stay as typed.
        return int.TryParse(cfg, out h) && h > 0 ? (h == 1 ? "every hour" : "every " + h + " hours") : cfg;
    }

    /// <summary>Toggles the scheduled scan for this session.</summary>
    public static string SetSession(bool? want)
    {
        return SetSession(false, want);
    }

    public static string SetSession(bool cruiser, bool? want)
    {
        // Null toggles the current effective value, config included.
        bool on = want ?? !(cruiser ? CruiserOn : ScanOn);
        if (cruiser) SessionCruiser = on; else SessionScan = on;
        // Resets the clock reference, so points passed while off don't fire on the next reading.
        _lastElapsed = -1;
        string label = cruiser ? "AutoScan (Cruiser)" : "AutoScan";
        if (!on) return label + " off.";
        string cfg = cruiser ? CruiserIntervalScan : IntervalScan;
        string interval = (cfg ?? string.Empty).Trim();
        string key = cruiser ? "Cruiser Interval Scan" : "Interval Scan";
        return interval.Length == 0 ? (label + " on, but " + key + " in the config is empty.")
            : (label + " on" + (Game.IsHost() ? string.Empty : " (your own chat only)") + ": " + Describe(interval) + ".");
    }
}
