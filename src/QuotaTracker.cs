using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using TMPro;
using UnityEngine;

namespace UltimateScan
{
    /// <summary>
    /// Puts the quota and the overtime on the HUD, each as its own row, while the player is at
    /// the Company desk.
    ///
    /// The numbers follow the same rule as the game's own QuotaVariables script:
    ///   quota       = timeOfDay.profitQuota
    ///   fulfilled   = timeOfDay.quotaFulfilled
    ///   pending     = the value of the loot on the company desk, times the buying rate
    ///   overtime    = 0                                                       when fulfilled < quota
    ///                 (min(536870911, (int)(fulfilled - quota) / 5 + 15 * days))   otherwise
    /// where days is daysUntilDeadline, taken one less when globalTimeAtEndOfDay is not zero.
    /// </summary>
    static partial class QuotaTracker
    {
        public static string QuotaLabel = "QUOTA";
        public static string OvertimeLabel = "OVERTIME";
        public static float OffsetX = 0f;
        public static float OffsetY = 0f;
        public static bool AutoDisplay = true;
        public static bool QuotaTextHas, QuotaLineHas, OvertimeTextHas, OvertimeLineHas;
        public static float QuotaTextR, QuotaTextG, QuotaTextB, QuotaLineR, QuotaLineG, QuotaLineB;
        public static float OvertimeTextR, OvertimeTextG, OvertimeTextB, OvertimeLineR, OvertimeLineG, OvertimeLineB;

        public static Action<string> Info, Warn;
        /// <summary>Raised whenever an item is added to the desk or the desk is sold.</summary>
        public static Action ItemsChanged;

        // Hides both rows while the local player is dead.
        public static bool HideWhenDead;
        static GameObject _quotaRoot, _overtimeRoot;
        static TextMeshProUGUI _quotaText, _overtimeText;
        static Vector3 _quotaBase, _overtimeBase;
        static readonly List<GrabbableObject> OnCounter = new List<GrabbableObject>();
        // Set by the scan button; only used while AutoDisplay is off.
        static double _shownUntil;
        /// <summary>
        /// This length is used both for a scan-triggered display and for how long a sale's value is
        /// held on screen.
        /// </summary>
        const double ManualSeconds = 8;

        static bool _atCompany, _suppressed;
        static double _nextRefresh, _nextCreate;
        static readonly Stopwatch Clock = Stopwatch.StartNew();

        // The desk, looked up again at most every two seconds once it is gone.
        static double _nextDeskFind;
        static object _desk;

        // Which items the desk has already paid out for, so the same value cannot count twice if
        // the desk still lists them after the sale.
        static readonly HashSet<int> Sold = new HashSet<int>();

        // What the fulfilled number was doing when the last sale was made, so the right amount can
        // be put back on screen for the moment the game is still working out its own number.
        static int _watchAmount, _watchFulfilled;
        static double _watchUntil;
        static bool _warnedTemplate, _warnedTick;
        static bool _sourceLogged;
        static int _fulfilledBefore, _pendingBefore;
        static bool _lastFromGame;
        static int _lastPending, _lastFulfilled;
        static float _lastRate;
        static string _lastQuotaText, _lastOvertimeText;

        /// <summary>The two rows, as far as they still exist.</summary>
        public static List<GameObject> Rows()
        {
            var rows = new List<GameObject>();
            if (!Rf.Dead(_quotaRoot)) rows.Add(_quotaRoot);
            if (!Rf.Dead(_overtimeRoot)) rows.Add(_overtimeRoot);
            return rows;
        }

        // ---- Wiring -------------------------------------------------------

        public static void Install(object harmony, MethodInfo patch, Type harmonyMethodType)
        {
            Hook(harmony, patch, harmonyMethodType, "DepositItemsDesk", "Start", null, "AfterStart");
            Hook(harmony, patch, harmonyMethodType, "DepositItemsDesk", "AddObjectToDeskClientRpc", null, "AfterAdd");
            Hook(harmony, patch, harmonyMethodType, "DepositItemsDesk", "SellItemsClientRpc", "BeforeSell", "AfterSell");
            Hook(harmony, patch, harmonyMethodType, "StartOfRound", "EndOfGame", "BeforeDayEnds", null);
            Hook(harmony, patch, harmonyMethodType, "GameNetworkManager", "StartDisconnect", null, "AfterDisconnect");
            Hook(harmony, patch, harmonyMethodType, "HUDManager", "PingScan_performed", null, "AfterRightClick");
        }

        /// <summary>
        /// Finds the game method by name and patches it through the given Harmony Patch method.
        /// A method that cannot be found or patched is reported as a warning, not thrown.
        /// </summary>
        static void Hook(object harmony, MethodInfo patch, Type hm, string type, string method, string prefix, string postfix)
        {
            try
            {
                var t = Rf.T(type);
                MethodInfo target = null;
                if (t != null)
                    foreach (var m in t.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                        if (m.Name == method) { target = m; break; }
                if (target == null)
                    throw new MissingMethodException(type + "." + method);

                // The array is as long as the Patch method's parameter list, because reflection
                // needs every optional parameter filled in. Slots 0, 1 and 2 are taken as
                // original, prefix and postfix. The rest stay null.
                var args = new object[patch.GetParameters().Length];
                args[0] = target;
                // The hook methods are private and static, so GetMethod needs NonPublic | Static
                // to find them.
                if (prefix != null) args[1] = Activator.CreateInstance(hm, typeof(QuotaTracker).GetMethod(prefix, BindingFlags.Static | BindingFlags.NonPublic));
                if (postfix != null) args[2] = Activator.CreateInstance(hm, typeof(QuotaTracker).GetMethod(postfix, BindingFlags.Static | BindingFlags.NonPublic));
                patch.Invoke(harmony, args);
            }
            catch (Exception e)
            {
                // Invoke wraps errors from Patch in a TargetInvocationException, so the inner
                // message is the useful one.
                if (Warn != null) Warn("QuotaTracker: could not hook " + type + "." + method + " (" + (e.InnerException ?? e).Message + ")");
            }
        }

        static void AfterStart(object __instance)
        {
            try
            {
                _desk = __instance;
                _suppressed = false;
                _atCompany = true;
                // A new desk starts with no recorded items, no sold ids and no watch. Otherwise
                // values from the last visit would carry over.
                OnCounter.Clear();
                Sold.Clear();
                _watchAmount = 0;
                Create();
                Refresh();
            }
            catch (Exception e) { if (Warn != null) Warn("QuotaTracker start failed: " + e.Message); }
        }

        // Keeps its own list of what was put on the desk, used when the game's list cannot be read.
        static void AfterAdd(object __instance)
        {
            try
            {
                var arg = Rf.Get(__instance, "lastObjectAddedToDesk");
                var c = arg as Component;
                var g = c == null ? null : c.GetComponentInChildren<GrabbableObject>();
                // Checked for duplicates, so an item reported as added twice counts only once.
                if (g != null && !OnCounter.Contains(g)) OnCounter.Add(g);
                Refresh();
                if (ItemsChanged != null) ItemsChanged();
            }
            catch (Exception ex) { if (Warn != null) Warn("QuotaTracker: item added, but " + ex.Message); }
        }

        /// <summary>
        /// Notes the fulfilled amount and the value of the scrap on the desk before the sale, and
        /// marks the items as sold so they no longer count as pending.
        /// </summary>
        static void BeforeSell(object __instance)
        {
            try
            {
                var time = Rf.Instance("TimeOfDay");
                var round = Game.Round();
                _fulfilledBefore = Rf.Int(time, "quotaFulfilled", 0);

                int total = 0;
                bool dummy;
                var items = DeskItems(out dummy);
                for (int i = 0; i < items.Count; i++)
                {
                    // Every desk item is marked, scrap or not, and before the sale runs. The
                    // Refresh in AfterSell then already leaves them out, even while the game's
                    // list still holds them.
                    Sold.Add(items[i].GetInstanceID());
                    if (items[i].itemProperties != null && items[i].itemProperties.isScrap)
                        total += items[i].scrapValue;
                }
                // This uses the same truncating cast as Numbers, so the watched amount equals what
                // was shown as pending. On failure the catch leaves 0, which keeps AfterSell from
                // arming a watch.
                _pendingBefore = (int)(total * Rf.Float(round, "companyBuyingRate", 1f));
            }
            catch (Exception) { _pendingBefore = 0; }
        }

        static void AfterSell(object __instance)
        {
            try
            {
                var time = Rf.Instance("TimeOfDay");
                int after = Rf.Int(time, "quotaFulfilled", 0);
                // The watch is armed only if there was value to sell and quotaFulfilled has not
                // moved yet. If the game already counted the sale, adding _pendingBefore again
                // would count it twice.
                if (_pendingBefore > 0 && after == _fulfilledBefore)
                {
                    _watchAmount = _pendingBefore;
                    _watchFulfilled = after;
                    _watchUntil = Clock.Elapsed.TotalSeconds + ManualSeconds;
                }
                // Reset so that a later AfterSell without a matching BeforeSell cannot reuse an
                // old amount.
                _pendingBefore = 0;
                OnCounter.Clear();
                Refresh();
                if (ItemsChanged != null) ItemsChanged();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Ends the Company state and blocks it from being detected again while the ship is still
        /// landed. Tick only lifts this in orbit.
        /// </summary>
        static void BeforeDayEnds()
        {
            AutoScan.FireFinal();
            Hide();
            OnCounter.Clear();
            Sold.Clear();
            _watchAmount = 0;
            _atCompany = false;
            _suppressed = true;
        }

        static void AfterDisconnect()
        {
            AutoScan.EndSession();
            Hide();
            OnCounter.Clear();
            Sold.Clear();
            _watchAmount = 0;
            _atCompany = false;
            _suppressed = true;
        }

        static void AfterRightClick()
        {
            try
            {
                // A scan only matters at the Company with AutoDisplay off. With it on, the rows
                // are already shown.
                if (!_atCompany || AutoDisplay) return;
                _shownUntil = Clock.Elapsed.TotalSeconds + ManualSeconds;
                Refresh();
            }
            catch (Exception) { }
        }

        // ---- Watching the state -------------------------------------------

        /// <summary>
        /// Called from the mod's own update. Leaves the Company state when the ship is in orbit,
        /// enters it when the game says the ship is at the Company (unless the day has ended or the
        /// session was left), re-creates missing rows, and shows, hides and refreshes the rows.
        /// </summary>
        public static void Tick()
        {
            try
            {
                double now = Clock.Elapsed.TotalSeconds;

                if (Game.InOrbit())
                {
                    // Reaching orbit lifts the suppression, so the next landing at the Company is
                    // picked up.
                    _suppressed = false;
                    if (_atCompany) { Hide(); OnCounter.Clear(); Sold.Clear(); _atCompany = false; }
                }
                else if (!_atCompany && !_suppressed && Game.AtCompany())
                {
                    _atCompany = true;
                    OnCounter.Clear();
                    Sold.Clear();
                    if (Info != null) Info("QuotaTracker: Company detected from the game state.");
                }

                if (!_atCompany) return;

                // One creation attempt per second, not per frame. If the first one
                // could not find the template, trying that again sixty times a second
                // would go on until the game is closed.
                if (Rf.Dead(_quotaRoot) || Rf.Dead(_overtimeRoot) || _quotaText == null || _overtimeText == null)
                {
                    // Returning here also skips showing or refreshing for this tick, since there
                    // are no complete rows to work on.
                    if (now < _nextCreate) return;
                    _nextCreate = now + 1.0;
                    Create();
                    if (Rf.Dead(_quotaRoot) || Rf.Dead(_overtimeRoot)) return;
                    Refresh();
                }

                bool wantShown = (AutoDisplay || now < _shownUntil) && !(HideWhenDead && Rf.Bool(Game.Player(), "isPlayerDead", false));
                // Only the quota row's state is checked; the overtime row follows it.
                if (_quotaRoot.activeSelf != wantShown)
                {
                    _quotaRoot.SetActive(wantShown);
                    if (!Rf.Dead(_overtimeRoot)) _overtimeRoot.SetActive(wantShown);
                    // A row that becomes visible is refreshed at once instead of waiting for the
                    // half-second timer.
                    if (wantShown) Refresh();
                }
                else if (wantShown && now >= _nextRefresh)
                {
                    // While the rows are visible, they are redrawn every half second at most.
                    _nextRefresh = now + 0.5;
                    Refresh();
                }
            }
            catch (Exception e)
            {
                // Reported once only; Tick runs every frame and would otherwise flood the log.
                if (!_warnedTick && Warn != null) { _warnedTick = true; Warn("QuotaTracker update problem: " + e.Message); }
            }
        }

        // ---- The HUD itself -----------------------------------------------

        /// <summary>The game's HUD value counter, which the rows are copied from.</summary>
        static GameObject FindTemplate()
        {
            // The full path first, then a search under /Systems.
            var direct = GameObject.Find("/Systems/UI/Canvas/IngamePlayerHUD/BottomMiddle/ValueCounter");
            if (direct != null) return direct;

            var systems = GameObject.Find("/Systems");
            if (systems == null) return null;
            var t = systems.transform.Find("UI/Canvas/IngamePlayerHUD/BottomMiddle/ValueCounter");
            return t == null ? null : t.gameObject;
        }

        static void Create()
        {
            // Creation is skipped only when both rows and both texts are present. Any missing part
            // rebuilds the pair.
            if (!Rf.Dead(_quotaRoot) && !Rf.Dead(_overtimeRoot) && _quotaText != null && _overtimeText != null) return;

            var template = FindTemplate();
            if (template == null)
            {
                if (!_warnedTemplate && Warn != null)
                {
                    _warnedTemplate = true;
                    Warn("QuotaTracker: the HUD template (ValueCounter) was not found yet. Trying again every second.");
                }
                return;
            }

            // A half-dead pair of rows from an earlier try would otherwise sit there forever and
            // mask the fact that a fresh pair is failing.
            if (!Rf.Dead(_quotaRoot)) UnityEngine.Object.Destroy(_quotaRoot);
            if (!Rf.Dead(_overtimeRoot)) UnityEngine.Object.Destroy(_overtimeRoot);

            _quotaRoot = MakeRow(template, out _quotaText, -70f, out _quotaBase);
            _overtimeRoot = MakeRow(template, out _overtimeText, -90f, out _overtimeBase);
            // Cleared so that the template going missing again later is reported again.
            _warnedTemplate = false;
            if (Info != null) Info("QuotaTracker: HUD rows created.");
        }

        static void Hide()
        {
            try
            {
                if (!Rf.Dead(_quotaRoot)) _quotaRoot.SetActive(false);
                if (!Rf.Dead(_overtimeRoot)) _overtimeRoot.SetActive(false);
            }
            catch (Exception) { }
        }

        // ---- The numbers --------------------------------------------------

        /// <summary>
        /// The days the overtime is rated over: daysUntilDeadline, one less when
        /// globalTimeAtEndOfDay is not zero.
        /// </summary>
        public static int RealDays(int daysUntilDeadline, float globalTimeAtEndOfDay)
        {
            // Example: daysUntilDeadline 3 gives 3 when globalTimeAtEndOfDay is 0, and 2
            // otherwise.
            return globalTimeAtEndOfDay == 0f ? daysUntilDeadline : daysUntilDeadline - 1;
        }

        /// <summary>
        /// QuotaVariables.ApplyData, minus anything to do with the game's own UI text. The
        /// overtime is kept between 0 and 536870911.
        /// </summary>
        public static void Numbers(int fulfilled, int quota, int pendingValue, float buyingRate,
                                   int days, out int shownFulfilled, out int overtime)
        {
            // The cast truncates toward zero, so 99 of pending value at a rate of 0.5 adds 49, not
            // 50.
            int worth = (int)(pendingValue * buyingRate);
            shownFulfilled = fulfilled + worth;

            overtime = 0;
            if (shownFulfilled >= quota)
            {
                // The difference and the day bonus are summed in long so that a large fulfilled
                // amount or day count cannot wrap around before clamping. Example: shown 1300,
                // quota 1000, days 2 gives 300 / 5 + 15 * 2 = 90. Max(0) matters when days is
                // negative: daysUntilDeadline 0 with a non-zero globalTimeAtEndOfDay gives days
                // -1, so shown 1010 over quota 1000 gives 2 - 15 = -13, which is shown as 0.
                long over = ((long)shownFulfilled - quota) / 5 + 15L * days;
                overtime = (int)Math.Max(0L, Math.Min(536870911L, over));
            }
        }

        /// <summary>The line each HUD row shows, on its own, in the game's usual shape.</summary>
        public static string QuotaLine(string label, int fulfilled, int quota)
        {
            // A null or empty label falls back to the default text, so the row never starts with a
            // bare colon.
            return (string.IsNullOrEmpty(label) ? "QUOTA" : label) + ": $" + fulfilled + "/" + quota;
        }
        public static string OvertimeLine(string label, int overtime)
        {
            return (string.IsNullOrEmpty(label) ? "OVERTIME" : label) + ": $" + overtime;
        }

        /// <summary>
        /// The unsold items on the desk. The game's own list is used when it can be read; otherwise
        /// the items recorded as added to the desk are used. Sold items are left out either way.
        /// </summary>
        static List<GrabbableObject> DeskItems(out bool fromGame)
        {
            fromGame = false;
            var result = new List<GrabbableObject>();
            try
            {
                double now = Clock.Elapsed.TotalSeconds;
                if (Rf.Dead(_desk))
                {
                    _desk = null;
                    var dt = Rf.T("DepositItemsDesk");
                    // The desk search is held to once every two seconds, because FindObjectOfType
                    // walks the whole scene.
                    if (dt != null && now >= _nextDeskFind)
                    {
                        _nextDeskFind = now + 2.0;
                        UnityEngine.Object found = UnityEngine.Object.FindObjectOfType(dt);
                        if (!Rf.Dead(found)) _desk = found;
                    }
                }
                // When the field is missing or is not enumerable, this is null and the own list
                // below is used.
                var list = Rf.Get(_desk, "itemsOnCounter") as System.Collections.IEnumerable;
                if (list != null)
                {
                    foreach (var o in list)
                    {
                        var g = o as GrabbableObject;
                        // Entries that are not GrabbableObject, or that were destroyed, are
                        // skipped.
                        if (g == null || Rf.Dead(g)) continue;
                        if (Sold.Contains(g.GetInstanceID())) continue;
                        result.Add(g);
                    }
                    // This is set even when the game's list is empty. An empty desk still counts
                    // as read from the game.
                    fromGame = true;
                    return result;
                }
            }
            catch (Exception) { }

            // Unity's null check is also true for destroyed objects, so items destroyed on the
            // desk drop out here.
            OnCounter.RemoveAll(g => g == null);
            for (int i = 0; i < OnCounter.Count; i++)
                if (!Sold.Contains(OnCounter[i].GetInstanceID())) result.Add(OnCounter[i]);
            return result;
        }

        public static bool Compute(out int shown, out int quota, out int overtime)
        {
            shown = quota = overtime = 0;
            var time = Rf.Instance("TimeOfDay");
            var round = Game.Round();
            if (time == null || round == null) return false;

            int pendingValue = 0;
            bool fromGame;
            var items = DeskItems(out fromGame);
            for (int i = 0; i < items.Count; i++)
            {
                var it = items[i];
                if (it.itemProperties != null && it.itemProperties.isScrap)
                    pendingValue += it.scrapValue;
            }
            // Logged once per session, and only when the game's list was readable.
            if (fromGame && !_sourceLogged)
            {
                _sourceLogged = true;
                if (Info != null) Info("QuotaTracker: reading the desk items from the game's own list.");
            }

            quota = Rf.Int(time, "profitQuota", 0);

            // Right after a sale the game may not have added the sold value to quotaFulfilled yet.
            // Until it does, or until the watch runs out, that value is added here.
            int fulfilled = Rf.Int(time, "quotaFulfilled", 0);
            if (_watchAmount > 0)
            {
                // The watch ends as soon as quotaFulfilled differs from the value noted at the
                // sale, or once ManualSeconds have passed. It is then cleared so it never applies
                // again.
                if (fulfilled == _watchFulfilled && Clock.Elapsed.TotalSeconds < _watchUntil)
                    fulfilled += _watchAmount;
                else
                    _watchAmount = 0;
            }

            float rate = Rf.Float(round, "companyBuyingRate", 1f);

            _lastFromGame = fromGame;
            _lastPending = pendingValue;
            _lastFulfilled = fulfilled;
            _lastRate = rate;
            Numbers(fulfilled, quota, pendingValue, rate,
                    RealDays(Rf.Int(time, "daysUntilDeadline", 1), Rf.Float(time, "globalTimeAtEndOfDay", 0f)),
                    out shown, out overtime);
            return true;
        }

        public static int OvertimeNow()
        {
            int shown, quota, over;
            // The overtime is never below 0, so -1 can only mean that TimeOfDay or the round could
            // not be read.
            if (!Compute(out shown, out quota, out over)) return -1;
            var time = Rf.Instance("TimeOfDay");
            if (Info != null)
                Info("Overtime check: quota " + quota + ", fulfilled " + _lastFulfilled
                    + ", desk " + _lastPending + " x " + _lastRate + " (" + (_lastFromGame ? "game list" : "own list") + "), shown " + shown
                    + ", daysUntilDeadline " + Rf.Int(time, "daysUntilDeadline", -99)
                    + ", globalTimeAtEndOfDay " + Rf.Float(time, "globalTimeAtEndOfDay", -1f)
                    + ", timeUntilDeadline " + Rf.Float(time, "timeUntilDeadline", -1f)
                    + ", overtime " + over);
            return over;
        }

        // ---- Drawing --------------------------------------------------------

        public static void Refresh()
        {
            if (Rf.Dead(_quotaRoot) || Rf.Dead(_overtimeRoot) || _quotaText == null || _overtimeText == null) return;
            int shown, quota, over;
            if (!Compute(out shown, out quota, out over)) return;

            _quotaText.text = QuotaLine(QuotaLabel, shown, quota);
            UltimateStyle.Row(_quotaRoot, _quotaText, QuotaTextHas, QuotaTextR, QuotaTextG, QuotaTextB, QuotaLineHas, QuotaLineR, QuotaLineG, QuotaLineB);

            _overtimeText.text = OvertimeLine(OvertimeLabel, over);
            UltimateStyle.Row(_overtimeRoot, _overtimeText, OvertimeTextHas, OvertimeTextR, OvertimeTextG, OvertimeTextB, OvertimeLineHas, OvertimeLineR, OvertimeLineG, OvertimeLineB);

            // The base position plus the offsets is set again on every refresh, so offset changes
            // show at the next refresh. Rows DeadHud reports as lifted keep their position.
            if (!DeadHud.IsLifted(_quotaRoot))
                _quotaRoot.transform.localPosition = new Vector3(_quotaBase.x + OffsetX, _quotaBase.y + OffsetY, _quotaBase.z);
            if (!DeadHud.IsLifted(_overtimeRoot))
                _overtimeRoot.transform.localPosition = new Vector3(_overtimeBase.x + OffsetX, _overtimeBase.y + OffsetY, _overtimeBase.z);

            // Shown when AutoDisplay is on or the scan button was pressed recently, and not while
            // the player is dead if HideWhenDead is set.
            bool show = (AutoDisplay || Clock.Elapsed.TotalSeconds < _shownUntil)
                        && !(HideWhenDead && Rf.Bool(Game.Player(), "isPlayerDead", false));
            // Refresh also decides visibility, by the same rule as Tick. A refresh from an item
            // being added cannot reveal rows that are meant to stay hidden.
            _quotaRoot.SetActive(show);
            _overtimeRoot.SetActive(show);
        }
    }
}
