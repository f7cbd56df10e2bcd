/*
 * Runs one plugin that carries two embedded HUD sub-plugins, a quota tracker and an automatic chat
 * scanner, and drives them all from one shared config file. Awake copies or migrates old settings,
 * binds the current ones, loads the embedded assemblies from resources, installs Harmony postfixes
 * on several game Update methods and item methods, and starts a screen-sampling coroutine. Setting
 * values reach the sub-plugins by writing their static fields through reflection in Reconfigure.
 * Config edits, whether in game or in the file on disk, only set the volatile _changed flag, and
 * Frame picks that flag up on the main thread. Frame then resolves the colour mode, animates the
 * palettes, refreshes the HUDs after loot events and handles the dead-player display.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace UltimateScan
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("baer1.ChatCommandAPI", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("CruiserScrapCounter", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("OreoM.ShipLootCruiser", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("OreoM.HQoL.72", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("OreoM.HQoL.73", BepInDependency.DependencyFlags.SoftDependency)]
    public partial class UltimateScanPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "LorlaRo.Ultimate_Scanner";
        public const string PluginName = "Ultimate Scanner";
        public const string PluginVersion = "1.0.0";

        private const BindingFlags AnyStatic = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
        private const BindingFlags AnyInstance = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>
        /// Holds delegates bound to a sub-plugin's static RowCount and SetEnv methods, so the
        /// per-frame palette loop calls them directly instead of going through MethodInfo.Invoke
        /// each time.
        /// </summary>
        private sealed class RowAccess
        {
            public Func<int> Count;
            public Action<int, float, float, float> SetEnv;
        }

        /// <summary>
        /// The order of these values matters: IsCustom treats Fire and every value after it as a
        /// palette mode, and Pool and DebugOrder follow this enum order.
        /// </summary>
        private enum Mode
        {
            Normal, Rainbow, Rgb, Negative,
            Fire, Ocean, Neon, Sunset, Toxic, Ice, Gold, Disco
        }

        /// <summary>
        /// These are the accepted values for Color Mode. Random and TrueRandom are not Mode values,
        /// so Resolve handles them as strings. "RGB" matches Mode.Rgb because Resolve compares
        /// names case-insensitively.
        /// </summary>
        private static readonly string[] ModeNames =
        {
            "Normal", "Rainbow", "RGB", "Negative",
            "Fire", "Ocean", "Neon", "Sunset", "Toxic", "Ice", "Gold", "Disco",
            "Random", "TrueRandom"
        };

        // Named colour cycles: sample several hues, blend between them.
        private static readonly float[][] FireStops =
            { new[] { .85f, .10f, 0f }, new[] { 1f, .45f, 0f }, new[] { 1f, .80f, .10f }, new[] { 1f, .40f, 0f } };
        private static readonly float[][] OceanStops =
            { new[] { 0f, .25f, .9f }, new[] { 0f, .7f, 1f }, new[] { 0f, .95f, .85f }, new[] { .1f, .5f, .9f } };
        private static readonly float[][] NeonStops =
            { new[] { 1f, .05f, .65f }, new[] { .55f, .1f, 1f }, new[] { 0f, .95f, 1f }, new[] { .1f, 1f, .5f } };
        private static readonly float[][] SunsetStops =
            { new[] { .55f, .15f, .75f }, new[] { 1f, .3f, .4f }, new[] { 1f, .6f, .15f }, new[] { 1f, .85f, .45f } };
        /// <summary>
        /// Toxic has three stops where the other palettes have four, so in Gradient each of its
        /// segments covers a third of a cycle instead of a quarter.
        /// </summary>
        private static readonly float[][] ToxicStops =
            { new[] { .55f, 1f, 0f }, new[] { .1f, .9f, .1f }, new[] { .85f, 1f, .1f } };
        private static readonly float[][] IceStops =
            { new[] { 1f, 1f, 1f }, new[] { .65f, .9f, 1f }, new[] { .3f, .7f, 1f }, new[] { .85f, .97f, 1f } };
        private static readonly float[][] GoldStops =
            { new[] { 1f, .75f, .1f }, new[] { 1f, .9f, .45f }, new[] { .85f, .6f, .05f }, new[] { 1f, .95f, .7f } };

        // config
        private ConfigEntry<string> _modeEntry;
        private ConfigEntry<float> _speed, _autoSec;
        private ConfigEntry<bool> _logTiming, _shipAnywhere, _debugCycle;
        private ConfigEntry<string> _cruiserFormat, _labels, _shipFormat;
        private ConfigEntry<string> _cruiserOffset, _quotaOffset, _shipOffset;
        private ConfigEntry<float> _shipCache;
        private ConfigEntry<bool> _autoDisplay, _deadDisplay, _chatScan, _cruiserChat, _dayStart, _scanBodies, _finalScan;
        private ConfigEntry<string> _interval, _cruiserInterval, _scanFormat, _cruiserScanFormat, _announceColor, _finalFormat;
        private ConfigEntry<float> _displayTime, _dayDelay;
        /// <summary>
        /// These are the same ColorCfg objects stored in _pairs, not copies. Reconfigure overwrites
        /// their fields in place, so these references always see the latest parsed colours.
        /// </summary>
        private ColorCfg _cruiserText, _cruiserLine;
        private ColorCfg _countText, _countLine;
        private ColorCfg _quotaText, _quotaLine;
        private ColorCfg _overtimeText, _overtimeLine;
        private ColorCfg _shipText, _shipLine;
        private Mode _mode;
        /// <summary>
        /// Starts at a value no Mode has, so the first ApplyMode call always gets past the
        /// "unchanged" early return.
        /// </summary>
        private Mode _lastApplied = (Mode)(-1);

        private Assembly _asmCruiser;
        private Assembly _asmShip;
        /// <summary>
        /// Volatile because it is set from SettingChanged handlers and from the file-watcher timer
        /// thread, and read by Frame on the main thread.
        /// </summary>
        private volatile bool _changed;
        private volatile bool _hookInstalled;
        /// <summary>
        /// Set by RequestNextMode. Resolve clears it after it advances the debug or TrueRandom
        /// pick, and Frame also treats it as a reason to resolve at once instead of waiting for the
        /// half-second timer.
        /// </summary>
        private bool _pickNew;
        /// <summary>
        /// Clock time at which Frame next re-resolves the mode; Frame moves it 0.5 s ahead each
        /// time.
        /// </summary>
        private double _nextResolve;
        /// <summary>
        /// The last Time.frameCount on which Frame did its once-per-frame work; several hooks call
        /// Frame in the same frame.
        /// </summary>
        private int _autoFrame = -1;
        /// <summary>
        /// Tick delegates of the sub-plugins and UltimateStyle, filled by InstallAnimationHooks.
        /// Frame invokes them on every call, before the once-per-frame guard.
        /// </summary>
        private readonly List<Action> _ticks = new List<Action>();
        // right-click detection
        private Func<bool> _scanPressed;
        /// <summary>
        /// Clock time before which PollScanButton won't try to look up the scan input again, so a
        /// failed lookup is retried at most every 2 s.
        /// </summary>
        private double _nextScanLookup;
        private string _scanInputName = string.Empty;
        /// <summary>
        /// Built lazily by Rows and then reused for the rest of the session.
        /// </summary>
        private List<RowAccess> _rowAccess;
        // the mods' own config entries, taken over after they load
        private object _cruiserDisplayTime, _cruiserOffX, _cruiserOffY;
        private object _shipDisplayTime;
        /// <summary>
        /// Set by InstallQuotaTracker during Awake. InstallAnimationHooks and SelfCheck only touch
        /// the quota hooks when it is true.
        /// </summary>
        private bool _quotaInstallPending;
        /// <summary>
        /// Once true, Frame does nothing for the rest of the session; it is set by the first
        /// exception thrown inside Frame.
        /// </summary>
        private bool _frameBroken;
        private double _nextCruiserAuto, _nextShipAuto;
        private bool _autoWarnCruiser, _autoWarnShip;
        /// <summary>
        /// Cached MethodInfos for the Cruiser Postfix and the ship Refresh, looked up on first use
        /// in AutoDisplayTick.
        /// </summary>
        private MethodInfo _cruiserPostfix, _shipRefresh;
        /// <summary>
        /// Bit mask from PollPlayerState: 1 = inside the facility, 2 = in the ship room, 4 = dead.
        /// A value of -1 means no state has been seen yet.
        /// </summary>
        private int _lastPlayerState = -1;
        private bool _deadLogged;
        /// <summary>
        /// Make the "refreshed while dead" log lines appear once per death; they are cleared
        /// whenever the player is alive.
        /// </summary>
        private bool _deadShipOk, _deadCruiserOk;
        private bool _debugWarned;
        /// <summary>
        /// Set by Kick, and AutoDisplayTick clears it when it runs an event refresh. Volatile
        /// because MarkDirty is reached from Harmony postfixes and QuotaTracker callbacks.
        /// </summary>
        private volatile bool _dirty;
        /// <summary>
        /// _recheckAt is the next follow-up refresh time (0 = none pending), _eventTime is when the
        /// last event happened, and _lastEventRefresh limits event refreshes to one every 0.03 s.
        /// </summary>
        private double _recheckAt, _lastEventRefresh, _eventTime;
        private int _recheckStage;
        private double _nextPoll, _nextDeadHud;
        /// <summary>
        /// MigrateOldConfig matches any old section starting with "2 " as the quota section, so
        /// SecQuota must keep that prefix.
        /// </summary>
        internal const string SecCruiser = "1 CruiserScrapCounter";
        internal const string SecQuota = "2 UiSellTracker";
        internal const string SecShip = "3 ShipLootCruiser";
        internal const string SecShipGeneral = "3 ShipLootCruiser General";
        internal const string SecAuto = "AutoTerminalScan";
        internal const string SecShared = "0 Shared Config All Mods";
        /// <summary>
        /// Also used twice as the default pair value, giving "#00F2E6, #00F2E6" for every colour
        /// setting.
        /// </summary>
        private const string Default = "#00F2E6";
        private const string ColorHelp = "Hex color, e.g. FF4040. Empty = game default.";

        // RGB / negative
        private readonly Dictionary<string, Color> _envSmooth = new Dictionary<string, Color>();
        /// <summary>
        /// Set after the first failed screen read. After that SampleLoop skips sampling, and
        /// Negative rows keep whatever env colours they last had.
        /// </summary>
        private bool _envBroken;
        /// <summary>
        /// A small RGB24 texture created on the first sample and reused afterwards.
        /// </summary>
        private Texture2D _probe;
        /// <summary>
        /// Static Harmony postfixes have no plugin instance, so they reach the live plugin through
        /// this field, which Awake sets first.
        /// </summary>
        private static UltimateScanPlugin _self;
        private FileSystemWatcher _watcher;
        /// <summary>
        /// A one-shot timer that the file watcher restarts on each change, so a burst of writes
        /// leads to one reload.
        /// </summary>
        private Timer _debounce;
        private readonly List<ColorPair> _pairs = new List<ColorPair>();

        // one line each in the config
        private void BindPair(string section, string key, string oldLineKey,
                              out ColorCfg text, out ColorCfg line)
        {
            // One config line holds both colours of a HUD row. The pair goes into _pairs so that
            // Reconfigure parses it and MigrateOldConfig can fold the old separate line setting
            // into it.
            ColorPair p = new ColorPair { Section = section, Key = key, OldLineKey = oldLineKey };
            p.Entry = Config.Bind(section, key, Default + ", " + Default, PairHelp);
            Subscribe(p.Entry);
            _pairs.Add(p);
            // The caller receives the pair's own ColorCfg instances. Reconfigure later fills them
            // in place, which is how _cruiserText and the other fields stay current.
            text = p.Text;
            line = p.Line;
        }

        // "#AAA, #BBB" -> "#AAA" and "#BBB". One value = both colors.
        private static void Split2(string v, string second, out string a, out string b)
        {
            // A null value becomes empty, which TryParseColor rejects, so the row falls back to
            // the game's default colour.
            v = v ?? string.Empty;
            int comma = v.IndexOf(',');
            if (comma < 0)
            {
                a = v.Trim();
                // With no comma, b takes the caller's fallback, or the same value as a. For
                // example, Split2("QUOTA", "OVERTIME") gives "QUOTA" and "OVERTIME", while
                // Split2("#FF0000", null) gives "#FF0000" twice.
                b = second ?? a;
            }
            else
            {
                a = v.Substring(0, comma).Trim();
                b = v.Substring(comma + 1).Trim();
            }
        }
        private const string PairHelp =
            "Text color, line color, e.g. #00F2E6, #00F2E6. Only 1 color = used for both text and line. Empty = game default.";
        /// <summary>
        /// Has = false means the value was empty or not valid hex, and the row keeps the game's
        /// default colour; R, G and B are in the 0..1 range.
        /// </summary>
        private class ColorCfg { public bool Has; public float R, G, B; }
        /// <summary>
        /// Section and Key name the current combined setting. OldLineKey is the key that held the
        /// line colour as a separate setting in older files.
        /// </summary>
        private class ColorPair
        {
            public ConfigEntry<string> Entry;
            public ColorCfg Text = new ColorCfg();
            public ColorCfg Line = new ColorCfg();
            public string Section, Key, OldLineKey;      // migration from the old separate Line setting
        }
        // ---------------------------------------------------------------- configuration

        private ConfigEntry<T> Watch<T>(ConfigEntry<T> e)
        {
            // Binding and subscribing in one call lets an edit to the entry set _changed, so the
            // next Frame reconfigures.
            Subscribe(e);
            return e;
        }

        private void Subscribe(object entry)
        {
            try
            {
                // The SettingChanged event is found by reflection, which works on any entry type.
                // If that fails, the entry simply won't trigger a live reconfigure.
                EventInfo ev = entry.GetType().GetEvent("SettingChanged", BindingFlags.Instance | BindingFlags.Public);
                if (ev != null) ev.AddEventHandler(entry, new EventHandler(OnSettingChanged));
            }
            catch (Exception)
            {
            }
        }


        /// <summary>
        /// Must run before MigrateOldConfig and Reconfigure: both read these entries and _pairs,
        /// which are filled here.
        /// </summary>
        private void BindConfig()
        {
            // BepInEx clamps Display Time to 1–30 s. PushShared copies it into both sub-plugins'
            // own DisplayTime entries.
            _displayTime = Watch(Config.Bind(SecShared, "Display Time", 10f,
                new ConfigDescription(
                    "How long each HUD stays on screen after it is shown, in seconds (all three mods).",
                    new AcceptableValueRange<float>(1f, 30f))));
            _autoDisplay = Watch(Config.Bind(SecShared, "AutoDisplay", true,
                "HUDs show by themselves: ship total in the ship, Cruiser counter outside on a moon, quota at the Company. Off = right-click only."));
            _autoSec = Watch(Config.Bind(SecShared, "AutoDisplay Interval", 1f,
                new ConfigDescription("Backup refresh in seconds. HUDs already update the moment loot moves.",
                    new AcceptableValueRange<float>(0.5f, 10f))));
            // ConfigureCruiser and ConfigureShip pass this as the inverse ExcludeBodies flag, and
            // AutoScan receives it unchanged.
            _scanBodies = Watch(Config.Bind(SecShared, "Scan Bodies", false, "Count player bodies in every scan and HUD (/scan, /scan -c, chat scans, Cruiser counter, ship total). Off = bodies are never counted."));
            _deadDisplay = Watch(Config.Bind(SecShared, "DeadDisplay", true,
                "While dead, keep showing the HUDs: ship total + Cruiser counter on a moon, ship total + quota at the Company."));

            // section 1: Cruiser counter
            _cruiserFormat = Config.Bind(SecCruiser, "Format", "Cruiser: {0}/{1}\\nCount:   {2}/{3}",
                                         "{0} cruiser value, {1} moon value, {2} cruiser items, {3} moon items. \\n = new line.");
            // _pairs takes the order of these BindPair calls; nothing depends on that order except
            // that all pairs exist before migration.
            BindPair(SecCruiser, "Cruiser Color", "Cruiser Line Color",
                     out _cruiserText, out _cruiserLine);
            BindPair(SecCruiser, "Count Color", "Count Line Color",
                     out _countText, out _countLine);
            _cruiserOffset = Watch(Config.Bind(SecCruiser, "Offset", "0, 0",
                                               "Move the text: x, y (+x = right, +y = up). Example: 0, 0"));

            // section 2: quota
            _labels = Watch(Config.Bind(SecQuota, "Labels", "QUOTA, OVERTIME",
                                        "Names before the quota and before the overtime, separated by a comma."));
            BindPair(SecQuota, "Quota Color", "Quota Line Color",
                     out _quotaText, out _quotaLine);
            BindPair(SecQuota, "Overtime Color", "Overtime Line Color",
                     out _overtimeText, out _overtimeLine);
            _quotaOffset = Watch(Config.Bind(SecQuota, "Offset", "0, 0",
                                             "Move the text: x, y (+x = right, +y = up). Example: 0, 0"));
            // section 3: ship total
            _shipFormat = Watch(Config.Bind(SecShip, "Format", "SHIP:${value}({count})",
                                            "{value} ship value, {count} item count. \\n = new line."));
            BindPair(SecShip, "Color", "Line Color",
                     out _shipText, out _shipLine);
            _shipAnywhere = Watch(Config.Bind(SecShip, "Show Anywhere", false, "Show the ship total from anywhere, not only in the ship."));
            _shipCache = Watch(Config.Bind(SecShip, "Cache Seconds", 0f, "Reuse the last count for this many seconds (0 = always recount)."));
            _shipOffset = Watch(Config.Bind(SecShip, "Offset", "0, 0", "Move the text: x, y (+x = right, +y = up). Example: 0, 0"));

            // general
            _modeEntry = Watch(Config.Bind(SecShipGeneral, "Color Mode", "Rainbow",
                new ConfigDescription(
                    "Normal = your colors. Negative = opposite of the screen. Random = new mode every day. TrueRandom = new mode every right-click. The rest are animated.",
                    new AcceptableValueList<string>(ModeNames))));
            _speed = Watch(Config.Bind(SecShipGeneral, "Rainbow Speed", 1f, "Speed of the animated modes (color cycles per second)."));
            _logTiming = Watch(Config.Bind(SecShipGeneral, "Log Scan Time", false, "Log how long each ship scan takes."));
            _debugCycle = Watch(Config.Bind(SecShipGeneral, "Debug Color Cycle", false, "Debug: each right-click shows the next color mode (chat says which)."));

            // auto scan + day start
            _chatScan = Watch(Config.Bind(SecAuto, "ChatAutoScan", false, "Send the scan to everyone's chat on the Interval Scan schedule."));
            // Accepts in-game times and hour counts; the default "1" also replaces the outdated
            // default in Awake.
            _interval = Watch(Config.Bind(SecAuto, "Interval Scan", "1",
                                          "In-game times (7am, 8pm) and/or hours between scans (2 = every 2 hours). Comma separated."));
            _cruiserChat = Watch(Config.Bind(SecAuto, "AutoCruiserScan", false, "Send the Cruiser counter to everyone's chat on the Cruiser Interval Scan schedule."));
            _finalScan = Watch(Config.Bind(SecAuto, "FinalScan", true, "Send the final stats to chat when the ship starts leaving (lever or autopilot). /finalscan turns it off or on for one game only."));
            _finalFormat = Watch(Config.Bind(SecAuto, "FinalScan Format",
                AutoScan.DefaultFinalFormat,
                "Final stats message, only loot of this moon. Collected = put in the ship today (and in a Cruiser magneted to it). <nobr> keeps a part on one line."));
            _cruiserInterval = Watch(Config.Bind(SecAuto, "Cruiser Interval Scan", "1",
                                                 "Same as Interval Scan, for the Cruiser scan. 1 = every hour."));
            _dayStart = Watch(Config.Bind(SecAuto, "AutoTerminalScanDayStart", true,
                                          "One scan at the start of every day. Host: to everyone's chat. Client: to your own chat."));
            _dayDelay = Watch(Config.Bind(SecAuto, "DayStartDelay", 2.5f,
                                          "Seconds after the ship doors open until the day-start scan. It also waits for the ship to land (values are final then)."));
            _scanFormat = Watch(Config.Bind(SecAuto, "Scan Format", "In/Out:{insideamount}/{outsideamount} Value:{insidevalue}/{outsidevalue}",
                                            "{insideamount} {outsideamount} {insidevalue} {outsidevalue} = scrap inside / outside the facility. Ship and Cruiser loot is not counted."));
            _cruiserScanFormat = Watch(Config.Bind(SecAuto, "Cruiser Scan Format",
                                                   "Cruiser:{insidecruiseramount}/{totalinterior} Count:{Cruiseramount}/{TotalinteriorCount}",
                                                   "{insidecruiseramount} {totalinterior} {Cruiseramount} {TotalinteriorCount} = Cruiser value, moon value, Cruiser items, moon items."));
            _announceColor = Watch(Config.Bind(SecAuto, "Announce Color", "#FFFF00", "Color of the chat messages, hex e.g. FFFF00. Empty = chat default."));
        }

        /// <summary>
        /// The order matters: the old file is copied before binding so Bind reads the migrated
        /// values, and orphaned entries are migrated after binding. Reconfigure then needs the
        /// loaded assemblies, and the hooks need Reconfigure's mode.
        /// </summary>
        private void Awake()
        {
            _self = this;
            // Only copies when the current config file is missing or empty, so an existing
            // configuration is never overwritten.
            MigrateOldFile();
            BindConfig();
            Logger.LogInfo(PluginName + " v" + PluginVersion + " loading...");

            // InstallQuotaTracker runs between the two loads but only arms a flag. FindModEntries
            // needs both assemblies, so it comes after the second load.
            _asmCruiser = LoadEmbedded("CruiserScrapCounter", "CruiserScrapCounter.Plugin", "CruiserScrapCounter");
            InstallQuotaTracker();
            _asmShip = LoadEmbedded("ShipLootCruiser", "ShipLootCruiser.ShipLootCruiser", "OreoM.ShipLootCruiser");
            FindModEntries();
            // A registration failure only disables the chat commands; loading continues.
            try { ChatCmds.Register(); }
            catch (Exception e) { Logger.LogWarning("/scan commands could not be registered: " + e.Message); }
            // Runs after BindConfig so that the entries and _pairs it writes into already exist.
            MigrateOldConfig();

            // replace outdated default values in an old config file with the current defaults
            if (_interval.Value == "12pm, 6pm, 10pm") _interval.Value = (string)_interval.DefaultValue;
            if (_finalFormat.Value == "Collected: {collectedamount}/{totalamount}\nValue: {collectedvalue}/{totalvalue}") _finalFormat.Value = (string)_finalFormat.DefaultValue;
            // Stored values of 5 s, exactly 0.5 s, or anything below 0.5 s are reset to the 1 s
            // default.
            if (_autoSec.Value == 5f || _autoSec.Value == 0.5f || _autoSec.Value < 0.5f) _autoSec.Value = (float)_autoSec.DefaultValue;
            if (_scanFormat.Value == "Count:{insideamount}/{outsideamount} Value:{insidevalue}/{outsidevalue}") _scanFormat.Value = (string)_scanFormat.DefaultValue;

            // AutoScan only logs through these delegates, so they are set before Reconfigure and
            // the hooks can make it log.
            AutoScan.Info = m => Logger.LogInfo(m);
            AutoScan.Warn = m => Logger.LogWarning(m);
            AutoScan.CruiserAsm = _asmCruiser;
            // Applies every setting once before the hooks start calling Frame, so the first frame
            // already has colours, offsets and the mode.
            Reconfigure();
            InstallAnimationHooks();
            // If the coroutine can't start, only Negative sampling is lost; Negative then keeps
            // the rows' env colours unchanged.
            try { StartCoroutine(SampleLoop()); }
            catch (Exception e) { Logger.LogWarning("Negative mode sampling is unavailable: " + e.Message); }
            SelfCheck();
            WatchConfigFile();
            Logger.LogInfo(PluginName + " finished loading.");
        }

        // old settings files -> the current config file, one time
        private void MigrateOldFile()
        {
            try
            {
                string now = Config.ConfigFilePath;
                string dir = Path.GetDirectoryName(now);
                // An existing non-empty file always wins. Only the first of the three old names
                // found is used.
                if (File.Exists(now) && new FileInfo(now).Length > 0) return;
                string[] old = { "LorlaRo.Ultimate Scanner.cfg", "LorlaRo.UltimateScan.cfg", "UltimateScan.cfg" };
                for (int i = 0; i < old.Length; i++)
                {
                    string p = Path.Combine(dir, old[i]);
                    if (!File.Exists(p)) continue;
                    // After copying, Reload makes the in-memory config match the file before
                    // BindConfig reads it.
                    File.Copy(p, now, true);
                    Config.Reload();
                    // The old file is kept as .old; a previous .old is deleted first, because
                    // File.Move fails if the target exists.
                    string bak = p + ".old";
                    if (File.Exists(bak)) File.Delete(bak);
                    File.Move(p, bak);
                    Logger.LogInfo("Settings copied from " + old[i] + " to " + Path.GetFileName(now) + " (the old file is now " + old[i] + ".old).");
                    return;
                }
            }
            catch (Exception e)
            {
                Logger.LogWarning("Could not copy the old settings file: " + e.Message);
            }
        }

        // removed settings live on in an orphaned entry; drop it so the next save rewrites the file
        // pull values out of the stale entries, delete them, then save
        private void MigrateOldConfig()
        {
            try
            {
                // OrphanedEntries holds keys present in the file but not bound by any setting. It
                // is read by reflection and treated as an IDictionary of ConfigDefinition to
                // serialized string.
                object mapObj = Config.GetType().GetProperty("OrphanedEntries", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(Config, null);
                IDictionary map = mapObj as IDictionary;
                if (map == null || map.Count == 0) return;
                Type defType = Config.GetType().Assembly.GetType("BepInEx.Configuration.ConfigDefinition");
                PropertyInfo defSection = defType.GetProperty("Section");
                PropertyInfo defKey = defType.GetProperty("Key");
                // The ConfigFile indexer that takes a ConfigDefinition returns the bound entry for
                // a section and key. A key with no current setting fails inside the inner try and
                // is skipped.
                MethodInfo getItem = Config.GetType().GetMethod("get_Item", new[] { defType });
                int taken = 0;
                foreach (DictionaryEntry oe in map)
                {
                    string oldSection = (string)defSection.GetValue(oe.Key, null);
                    // Each row maps an old section name to the current one. The last row moves
                    // keys from the auto-scan section into the shared section, where AutoDisplay
                    // now lives.
                    foreach (string[] move in new[] {
                        new[] { "2 ", SecQuota },   // old quota section names
                        new[] { "General", SecShipGeneral },
                        new[] { "AutoTerminalScan (NEW)", SecAuto },
                        new[] { "0 Shared", SecShared },
                        new[] { SecAuto, SecShared } })   // AutoDisplay used to live in Auto Terminal Scan
                    {
                        // The "2 " row matches any old quota section name except the current one.
                        // For example, "2 QuotaTracker" matches, while "2 UiSellTracker" does not.
                        // Every other row must match exactly.
                        bool oldSec = move[0] == "2 " ? (oldSection.StartsWith("2 ") && oldSection != SecQuota) : (oldSection == move[0]);
                        if (!oldSec) continue;
                        try
                        {
                            object def = Activator.CreateInstance(defType, new object[] { move[1], (string)defKey.GetValue(oe.Key, null) });
                            object tgt = getItem.Invoke(Config, new object[] { def });
                            // SetSerializedValue parses the old text as the target entry's type,
                            // so "true" or "10" land as a bool or a float.
                            tgt.GetType().GetMethod("SetSerializedValue").Invoke(tgt, new object[] { (string)oe.Value });
                            taken++;
                        }
                        catch (Exception) { }
                    }
                }
                // an old AutoDisplay = false from another section is carried over
                foreach (DictionaryEntry oe in map)
                {
                    // An AutoDisplay = false from any other section turns the shared AutoDisplay
                    // off, but only while that setting is still true; an old true is ignored.
                    if ((string)defKey.GetValue(oe.Key, null) == "AutoDisplay" && (string)defSection.GetValue(oe.Key, null) != SecShared &&
                        string.Equals((string)oe.Value, "false", StringComparison.OrdinalIgnoreCase) && _autoDisplay.Value == true)
                    {
                        _autoDisplay.Value = false;
                        taken++;
                    }
                }
                // two separate colors used to be two settings; both have it now in one line each
                foreach (ColorPair p in _pairs)
                {
                    string line = null;
                    foreach (DictionaryEntry oe in map)
                        if (OldSection((string)defSection.GetValue(oe.Key, null), p.Section) && (string)defKey.GetValue(oe.Key, null) == p.OldLineKey)
                            line = (string)oe.Value;
                    // Only an entry without a comma is extended. For example, "#00F2E6" plus an
                    // old line colour "#FF0000" becomes "#00F2E6, #FF0000". An entry that already
                    // holds two colours is left alone.
                    if (line != null && p.Entry.Value.IndexOf(',') < 0)
                    {
                        p.Entry.Value = p.Entry.Value.Trim() + ", " + line.Trim();
                        taken++;
                    }
                }

                // single quota labels used to be two settings
                string quotaLabel = null, overLabel = null;
                foreach (DictionaryEntry oe in map)
                {
                    if (!OldSection((string)defSection.GetValue(oe.Key, null), SecQuota)) continue;
                    string k = (string)defKey.GetValue(oe.Key, null);
                    if (k == "Quota Label") quotaLabel = (string)oe.Value;
                    else if (k == "Overtime Label") overLabel = (string)oe.Value;
                }
                // Applied only while Labels is still the default. For example, an old Quota Label
                // "LOOT" alone gives "LOOT, OVERTIME".
                if ((quotaLabel != null || overLabel != null) && _labels.Value == "QUOTA, OVERTIME")
                {
                    _labels.Value = (quotaLabel ?? "QUOTA") + ", " + (overLabel ?? "OVERTIME");
                    taken++;
                }

                // Offset X / Offset Y are now one Offset line with "x, y"
                foreach (string[] pair in new[] { new[] { SecCruiser }, new[] { SecQuota }, new[] { SecShip } })
                {
                    // Starting at 0, 0, so a missing or unparsable old value counts as zero. For
                    // example, old Offset X 60 and Offset Y -20 become "60, -20".
                    float ox = 0f, oy = 0f;
                    foreach (DictionaryEntry oe in map)
                    {
                        string s = (string)defSection.GetValue(oe.Key, null);
                        if (pair[0] == SecQuota ? !s.StartsWith("2 ") : s != pair[0]) continue;
                        string k = (string)defKey.GetValue(oe.Key, null);
                        float f;
                        if (!float.TryParse((string)oe.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out f)) continue;
                        if (k == "Offset X") ox = f;
                        else if (k == "Offset Y") oy = f;
                    }
                    ConfigEntry<string> target = pair[0] == SecCruiser ? _cruiserOffset : pair[0] == SecQuota ? _quotaOffset : _shipOffset;
                    // Written only when an old offset was non-zero and the new setting is still
                    // "0, 0", so a value the user already set wins.
                    if ((ox != 0f || oy != 0f) && target.Value == "0, 0")
                    {
                        target.Value = ox.ToString(CultureInfo.InvariantCulture) + ", " + oy.ToString(CultureInfo.InvariantCulture);
                        taken++;
                    }
                }

                // Clearing the orphans before Save removes all stale keys from the file, including
                // any that matched no rule.
                map.Clear();
                Config.GetType().GetMethod("Save").Invoke(Config, null);
                try { Logger.LogInfo("Old settings were migrated (" + taken + " kept); removed settings were deleted from the file."); } catch (Exception) { }
            }
            catch (Exception e)
            {
                try { Logger.LogWarning("Could not clean up the old config: " + e.Message); }
                catch (Exception) { Console.WriteLine("MIG " + e); }
            }
        }

        // the quota section matches any old "2 ..." section name; the others must match exactly
        private static bool OldSection(string found, string section)
        {
            // For example, OldSection("2 QuotaTracker", SecQuota) is true, while for any other
            // section "3 ShipLootCruiser" must equal the wanted name exactly.
            return section == SecQuota ? found.StartsWith("2 ") : found == section;
        }

        /// <summary>
        /// Returns the loaded assembly, or null on every failure. The callers treat null as "this
        /// sub-plugin is off", and later code skips null assemblies.
        /// </summary>
        private Assembly LoadEmbedded(string display, string pluginTypeName, string originalGuid)
        {
            try
            {
                // A false result means the standalone copy is still active, and the embedded one
                // must not load next to it.
                if (!SwitchOffOriginal(display, originalGuid)) return null;

                byte[] bytes;
                // The resource name is the root namespace, then the display name, then ".dll"; a
                // missing resource is logged and the load is abandoned.
                using (Stream s = typeof(UltimateScanPlugin).Assembly.GetManifestResourceStream("UltimateScan." + display + ".dll"))
                {
                    if (s == null) { Logger.LogError("Embedded " + display + " is missing from Ultimate Scanner.dll."); return null; }
                    MemoryStream ms = new MemoryStream();
                    s.CopyTo(ms);
                    bytes = ms.ToArray();
                }
                // The assembly is loaded from a byte array rather than a file path.
                Assembly sub = Assembly.Load(bytes);
                // ShareConfig runs before AddComponent, because adding the component runs its
                // startup, which may read the shim fields.
                ShareConfig(sub);
                Type t = sub.GetType(pluginTypeName);
                if (t == null) { Logger.LogError(display + ": plugin class " + pluginTypeName + " not found."); return null; }
                // The sub-plugin's plugin class is added to this plugin's GameObject, so its
                // lifetime follows this one.
                gameObject.AddComponent(t);
                Logger.LogInfo("Loaded " + display + ".");
                return sub;
            }
            catch (Exception e)
            {
                Logger.LogError("Failed to load " + display + ": " + e);
                return null;
            }
        }

        // ----------------------------------------------------- switching off an installed original

        // If the standalone original is installed, remove its Harmony patches and hand control to
        // ours. Any other problem (including UnpatchAll not being available) keeps the embedded
        // copy disabled: running both would patch the same game methods twice.
        private bool SwitchOffOriginal(string display, string guid)
        {
            PluginInfo info;
            // Not found under the GUID means the original isn't installed, and the embedded copy
            // may load.
            if (!Chainloader.PluginInfos.TryGetValue(guid, out info)) return true;
            try
            {
                if (string.IsNullOrEmpty(guid)) return false;
                Type hType = Type.GetType("HarmonyLib.Harmony, 0Harmony");
                object h = Activator.CreateInstance(hType, new object[] { "UltimateScan.Cleanup" });
                MethodInfo unpatch = null;
                foreach (MethodInfo m in hType.GetMethods())
                {
                    ParameterInfo[] ps = m.GetParameters();
                    // Looks for the UnpatchAll overload that takes one string, the Harmony ID, by
                    // comparing parameters instead of calling GetMethod by name, which could match
                    // several overloads.
                    if (m.Name == "UnpatchAll" && ps.Length == 1 && ps[0].ParameterType == typeof(string)) { unpatch = m; break; }
                }
                if (unpatch == null) throw new MissingMethodException("Harmony.UnpatchAll(string)");
                // Removes all patches registered under the original's Harmony ID. This assumes the
                // original used its plugin GUID as that ID.
                unpatch.Invoke(h, new object[] { guid });

                PropertyInfo ip = info.GetType().GetProperty("Instance");
                object comp = ip == null ? null : ip.GetValue(info, null);
                // The original's component is destroyed too, so its own Update code stops running.
                if (comp != null) UnityEngine.Object.Destroy((UnityEngine.Object)comp);
                Logger.LogWarning("The original " + display + " is installed. It was switched off and Ultimate Scanner's own copy is used instead (you can remove the original from your profile).");
                return true;
            }
            catch (Exception e)
            {
                Logger.LogError("The original " + display + " is installed and could not be switched off (" + e.Message + "). Remove it from your profile. " + display + " inside Ultimate Scanner was NOT loaded.");
                return false;
            }
        }

        // -------------------------------------------------- shared configuration

        private static object _hiddenConfig;

        // Let the embedded sub-plugin read the Ultimate Scanner config instead of keeping its own.
        private void ShareConfig(Assembly asm)
        {
            // Only assemblies that define UltimateScan.Shim take part; any other assembly keeps
            // its own config.
            Type shim = asm.GetType("UltimateScan.Shim");
            if (shim == null) return;
            // A single hidden ConfigFile in the temp folder is shared by both sub-plugins.
            // SaveOnConfigSet is turned off so setting values doesn't write to disk on every
            // change.
            if (_hiddenConfig == null)
            {
                string tmp = Path.Combine(Path.GetTempPath(), PluginName + ".internal.cfg");
                _hiddenConfig = Activator.CreateInstance(typeof(ConfigFile), new object[] { tmp, false });
                PropertyInfo pSave = typeof(ConfigFile).GetProperty("SaveOnConfigSet");
                if (pSave != null) pSave.SetValue(_hiddenConfig, false, null);
            }
            // Shared gets this plugin's real config, and Hidden gets the scratch file, both as
            // static fields on the shim.
            shim.GetField("Shared").SetValue(null, Config);
            shim.GetField("Hidden").SetValue(null, _hiddenConfig);
        }
        private void OnSettingChanged(object sender, EventArgs e)
        {
            // Only a flag is set, because SettingChanged can fire off the main thread; Frame does
            // the actual Reconfigure.
            _changed = true;
        }

        private void Reconfigure()
        {
            // Cleared before the work, so a change that arrives during this pass sets the flag
            // again and triggers one more pass.
            _changed = false;
            try
            {
                // Re-parses every colour pair into its shared ColorCfg; the Configure calls that
                // follow read those objects.
                foreach (ColorPair p in _pairs)
                {
                    string v, l;
                    Split2(p.Entry.Value, null, out v, out l);
                    p.Text.Has = TryParseColor(v, out p.Text.R, out p.Text.G, out p.Text.B);
                    p.Line.Has = TryParseColor(l, out p.Line.R, out p.Line.G, out p.Line.B);
                }
                // The embedded configure steps are skipped for sub-plugins that failed to load,
                // but quota and auto-scan settings always apply because that code lives in this
                // assembly.
                if (_asmCruiser != null) ConfigureCruiser(_asmCruiser);
                ConfigureQuota();
                ConfigureAuto();
                if (_asmShip != null) ConfigureShip(_asmShip);
                PushShared();
                // Forced so that a speed change reaches the sub-plugins even when the resolved
                // mode stays the same.
                ApplyMode(Resolve(), true);
                if (_debugCycle.Value && !_debugWarned)
                {
                    _debugWarned = true;
                    Logger.LogInfo("Debug Color Cycle is ON: DeadDisplay is paused. Right-click to step through the color modes.");
                }
                // Resetting the flag makes the notice log again the next time Debug Color Cycle is
                // switched on.
                if (!_debugCycle.Value) _debugWarned = false;
            }
            catch (Exception e)
            {
                Logger.LogError("Reconfigure failed: " + e);
            }
        }

        // ------------------------------------------------------------- mode resolution

        private static bool IsCustom(Mode m) { return (int)m >= (int)Mode.Fire; }

        /// <summary>
        /// Every mode except Normal: eleven entries, in enum order.
        /// </summary>
        private static Mode[] Pool()
        {
            Mode[] all = (Mode[])Enum.GetValues(typeof(Mode));
            List<Mode> custom = new List<Mode>();
            foreach (Mode x in all) if (x != Mode.Normal) custom.Add(x);
            return custom.ToArray();
        }

        /// <summary>
        /// Debug cycling takes priority over the configured mode. Otherwise the Random and
        /// TrueRandom strings are tried, then a case-insensitive enum name. Anything unknown falls
        /// back to Normal.
        /// </summary>
        private Mode Resolve()
        {
            if (_debugCycle != null && _debugCycle.Value)
            {
                Mode[] order = DebugOrder();
                if (_pickNew)
                {
                    // _debugIdx starts at -1, so the first request shows index 0. After the last
                    // entry (Normal) it wraps back to the start.
                    _debugIdx = (_debugIdx + 1) % order.Length;
                    _pickNew = false;
                    AnnounceDebug(order[_debugIdx], _debugIdx + 1, order.Length);
                }
                // Before the first right-click, _debugIdx is still -1 and the clamp shows the
                // first entry.
                return order[Math.Max(0, _debugIdx)];
            }

            string raw = (_modeEntry.Value ?? string.Empty).Trim();
            if (string.Equals(raw, "Random", StringComparison.OrdinalIgnoreCase))
            {
                Mode[] pool = Pool();
                // The seed comes from the round's randomMapSeed, with the day of the year passed
                // as the third argument. The same seed always picks the same mode, because a
                // System.Random seeded with a fixed value is deterministic.
                int seed = Rf.Int(Game.Round(), "randomMapSeed", DateTime.Now.DayOfYear);
                return pool[new System.Random(seed * 31 + 7).Next(pool.Length)];
            }
            if (string.Equals(raw, "TrueRandom", StringComparison.OrdinalIgnoreCase))
            {
                Mode[] pool = Pool();
                // pick on first use or when a new mode was asked for
                if (_trueIdx < 0 || _pickNew)
                {
                    // A fixed random generator, seeded once per session, picks an index into the
                    // eleven-entry pool.
                    _trueIdx = _rng.Next(pool.Length);
                    _pickNew = false;
                }
                // The modulo keeps the stored index inside the pool bounds.
                return pool[_trueIdx % pool.Length];
            }
            // Enum names are compared, so the setting "RGB" matches Mode.Rgb and "fire" matches
            // Mode.Fire.
            foreach (Mode m in (Mode[])Enum.GetValues(typeof(Mode)))
                if (string.Equals(m.ToString(), raw, StringComparison.OrdinalIgnoreCase))
                    return m;
            return Mode.Normal;
        }

        /// <summary>
        /// -1 means "not picked yet": TrueRandom picks on first use and then only when _pickNew is
        /// set.
        /// </summary>
        private int _trueIdx = -1;
        private int _debugIdx = -1;
        private readonly System.Random _rng = new System.Random();
        // Applies a mode right away - no per-mod config steps needed.
        private void ApplyMode(Mode m, bool force)
        {
            // Unforced calls from Frame return here every half second while the mode is unchanged.
            if (!force && m == _lastApplied) return;
            _lastApplied = m;
            _mode = m;
            // Palette modes are sent to the sub-plugins and UltimateStyle as the Negative id, so
            // they draw from per-row env colours, which CustomColors then sets each frame.
            int id = IsCustom(m) ? (int)Mode.Negative : (int)m;
            Assembly[] asms = { _asmCruiser, _asmShip };
            for (int i = 0; i < asms.Length; i++)
            {
                Assembly asm = asms[i];
                if (asm == null) continue;
                try
                {
                    Type u = asm.GetType("UltimateScan.Util");
                    Set(u, "Mode", id);
                    Set(u, "Speed", _speed.Value);
                    // Normal, Rainbow and Rgb don't use env colours, so those are cleared. For
                    // Negative and palette modes they are kept for SampleLoop or CustomColors to
                    // overwrite.
                    if (m != Mode.Negative && !IsCustom(m)) u.GetMethod("ClearEnv").Invoke(null, null);
                }
                catch (Exception e)
                {
                    Logger.LogError("Could not set the color mode: " + e);
                }
            }
            // The same id and speed go to this assembly's own HUD rows, drawn by UltimateStyle.
            UltimateStyle.Mode = id;
            UltimateStyle.Speed = _speed.Value;
            if (m != Mode.Negative && !IsCustom(m)) UltimateStyle.ClearEnv();
        }

        /// <summary>
        /// A Harmony postfix on item and player methods. Harmony fills __instance with the object
        /// whose method ran. The item is recorded with a timestamp, and a refresh is kicked.
        /// </summary>
        private static void AfterLootMoved(object __instance)
        {
            CruiserWatch.Add(__instance, Clock.Elapsed.TotalSeconds);
            MarkDirty();
        }

        /// <summary>
        /// The eleven pool modes, then Normal last, so debug cycling goes through all twelve modes.
        /// </summary>
        private static Mode[] DebugOrder()
        {
            List<Mode> list = new List<Mode>(Pool());
            list.Add(Mode.Normal);
            return list.ToArray();
        }

        private void AnnounceDebug(Mode m, int number, int total)
        {
            // "RGB" is written out because Mode.Rgb's ToString would print "Rgb".
            string text = "Color mode " + number + "/" + total + ": " + (m == Mode.Rgb ? "RGB" : m.ToString());
            try { Logger.LogInfo("Debug Color Cycle - " + text); } catch (Exception) { }
            // and into the game's own chat
            try { Rf.Call(Rf.Instance("HUDManager"), "AddChatMessage", "<color=#FFFF00>" + text + "</color>"); }
            catch (Exception) { }
        }

        /// <summary>
        /// Static, because it is a Harmony postfix; it forwards to the live plugin instance.
        /// </summary>
        private static void AfterRightClick() { UltimateScanPlugin u = _self; if (u != null) u.RequestNextMode("hook"); }

        internal void RequestNextMode(string source)
        {
            // Right-clicks only matter in debug cycling or TrueRandom; in any other mode they are
            // ignored here.
            if (!_debugCycle.Value && !string.Equals(_modeEntry.Value, "TrueRandom", StringComparison.OrdinalIgnoreCase)) return;
            double now = Clock.Elapsed.TotalSeconds;
            if (now - _lastPick < 0.25) return;           // the button action can fire twice
            _lastPick = now;
            _pickNew = true;
        }

        private double _lastPick = -10.0;

        // Right-click detection that cannot conflict with any patch: we only READ the game's
        // own input action.
        private void PollScanButton(double now)
        {
            // Uses the same condition as RequestNextMode, so no input lookup happens in modes that
            // don't react to right-clicks.
            if (!_debugCycle.Value && !string.Equals(_modeEntry.Value, "TrueRandom", StringComparison.OrdinalIgnoreCase)) return;
            if (_scanPressed == null)
            {
                if (now < _nextScanLookup) return;        // input not ready yet - retried, never fatal
                // Moves the lookup time forward before searching, so a failed search waits 2 s
                // before the next try.
                _nextScanLookup = now + 2.0;
                _scanPressed = FindScanInput();
                if (_scanPressed == null) return;
                Logger.LogInfo("Right-click detection also watches: " + _scanInputName);
            }
            // Any exception from the cached delegate drops it, so the next call looks the input up
            // again.
            try { if (_scanPressed()) RequestNextMode("button"); }
            catch (Exception) { _scanPressed = null; }    // re-resolve after a scene reload
        }

        // 1) the game's own "PingScan" input action (what WasPerformedThisFrame("PingScan") reads)
        // 2) otherwise right click on mouse/gamepad
        // both through reflection, so no assembly reference is needed
        private Func<bool> FindScanInput()
        {
            // First tries the game's PingScan input action through IngamePlayerSettings, then
            // falls back to the right mouse button. Either result is a delegate bound to that
            // object, or null if neither is found.
            try
            {
                object settings = Rf.Instance("IngamePlayerSettings");
                object player = Rf.Get(settings, "playerInput");
                object actions = Rf.Get(player, "actions");
                if (actions != null)
                {
                    // FindAction is called with throwIfNotFound = false, so a missing action comes
                    // back as null instead of throwing.
                    MethodInfo find = actions.GetType().GetMethod("FindAction", new[] { typeof(string), typeof(bool) });
                    object action = find == null ? null : find.Invoke(actions, new object[] { "PingScan", false });
                    MethodInfo performed = action == null ? null : action.GetType().GetMethod("WasPerformedThisFrame", Type.EmptyTypes);
                    if (performed != null)
                    {
                        _scanInputName = "input action PingScan";
                        // The delegate is bound to this action instance, so it has to be rebuilt
                        // if the action object is replaced.
                        return (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), action, performed);
                    }
                }
            }
            catch (Exception)
            {
            }
            try
            {
                // Mouse.current may be null when no mouse is present; then no delegate is created
                // and null is returned.
                Type mouseType = Type.GetType("UnityEngine.InputSystem.Mouse, Unity.InputSystem");
                object mouse = mouseType == null ? null : mouseType.GetProperty("current", BindingFlags.Public | BindingFlags.Static).GetValue(null, null);
                object right = mouse == null ? null : mouse.GetType().GetProperty("rightButton").GetValue(mouse, null);
                MethodInfo pressed = right == null ? null : right.GetType().GetProperty("wasPressedThisFrame").GetGetMethod();
                if (pressed != null)
                {
                    _scanInputName = "right mouse button";
                    return (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), right, pressed);
                }
            }
            catch (Exception)
            {
            }
            return null;
        }
        /// <summary>
        /// Builds one RowAccess per loaded sub-plugin that has a Util type. A sub-plugin whose
        /// delegates can't be bound is logged and left out, so palette modes skip only its rows.
        /// </summary>
        private List<RowAccess> Rows()
        {
            // Once built, the list is reused, including when it is empty.
            if (_rowAccess != null) return _rowAccess;
            List<RowAccess> list = new List<RowAccess>();
            Assembly[] asms = { _asmCruiser, _asmShip };
            for (int i = 0; i < asms.Length; i++)
            {
                Type u = asms[i] == null ? null : asms[i].GetType("UltimateScan.Util");
                if (u == null) continue;
                try
                {
                    list.Add(new RowAccess
                    {
                        Count = (Func<int>)Delegate.CreateDelegate(typeof(Func<int>), u.GetMethod("RowCount")),
                        SetEnv = (Action<int, float, float, float>)Delegate.CreateDelegate(typeof(Action<int, float, float, float>), u.GetMethod("SetEnv"))
                    });
                }
                catch (Exception e)
                {
                    Logger.LogWarning("Animated color modes unavailable for one mod: " + e.Message);
                }
            }
            _rowAccess = list;
            return list;
        }

        // custom palettes: each HUD row gets its own phase of the cycle
        private void CustomColors()
        {
            // Runs every frame but only does work for palette modes. For Negative, SampleLoop
            // supplies the env colours instead.
            if (!IsCustom(_mode)) return;
            // The palette phase is time in seconds times Rainbow Speed. For example, after 10 s at
            // speed 1.5 the phase is 15.
            float t = (float)(Clock.Elapsed.TotalSeconds * _speed.Value);
            List<RowAccess> rows = Rows();
            for (int r = 0; r < rows.Count; r++)
            {
                int n = rows[r].Count();
                for (int i = 0; i < n; i++)
                {
                    float R, G, B;
                    // The row index shifts the phase, so rows on screen show different points of
                    // the same cycle.
                    Palette(_mode, t, i, out R, out G, out B);
                    rows[r].SetEnv(i, R, G, B);
                }
            }
            // our own HUDs
            int c = UltimateStyle.RowCount();
            // UltimateStyle's rows are numbered from 0 separately, so they get the same phases as
            // the sub-plugins' first rows.
            for (int i = 0; i < c; i++)
            {
                float R, G, B;
                Palette(_mode, t, i, out R, out G, out B);
                UltimateStyle.SetEnv(i, R, G, B);
            }
        }

        /// <summary>
        /// A public int overload so other code can ask for a palette colour by mode id; it converts
        /// the id to Mode and delegates.
        /// </summary>
        public static void Palette(int mode, float t, int idx, out float r, out float g, out float b)
        {
            Palette((Mode)mode, t, idx, out r, out g, out b);
        }

        /// <summary>
        /// Palette modes map time and row index to a colour. Any mode without a case here,
        /// including Normal and Negative, returns white.
        /// </summary>
        private static void Palette(Mode m, float t, int idx, out float r, out float g, out float b)
        {
            switch (m)
            {
                // Fire adds a fast sine term of ±0.06 on top of its slow drift, which makes the
                // colour flicker between neighbouring stops.
                case Mode.Fire:    Gradient(FireStops,    t * 0.6f + idx * 0.13f + 0.06f * (float)Math.Sin(t * 17f + idx * 2), out r, out g, out b); break;
                case Mode.Ocean:   Gradient(OceanStops,   t * 0.5f + idx * 0.10f,                                             out r, out g, out b); break;
                case Mode.Neon:    Gradient(NeonStops,    t * 0.7f + idx * 0.12f,                                             out r, out g, out b); break;
                case Mode.Sunset:  Gradient(SunsetStops,  t * 0.4f + idx * 0.10f,                                             out r, out g, out b); break;
                case Mode.Toxic:   Gradient(ToxicStops,   t * 0.6f + idx * 0.12f,                                             out r, out g, out b); break;
                case Mode.Ice:     Gradient(IceStops,     t * 0.4f + idx * 0.10f,                                             out r, out g, out b); break;
                case Mode.Gold:    Gradient(GoldStops,    t * 0.8f + idx * 0.08f,                                             out r, out g, out b); break;
                case Mode.Disco:
                {
                    // The colour jumps three times per second, and each row is seven steps ahead
                    // of the previous one. For example, t = 1.0 and row 2 give step 3 + 14 = 17.
                    int step = (int)Math.Floor(t * 3f) + idx * 7;
                    // The step is scrambled by multiplying with a fixed constant in wrapping
                    // 32-bit arithmetic and folding the high bits down, so neighbouring steps get
                    // unrelated hues.
                    uint u = unchecked((uint)(step * (int)0x9E3779B1));
                    u ^= u >> 15;
                    // Reducing modulo 1000 gives a hue in 0..0.999 for Hsv, at full saturation and
                    // brightness.
                    Hsv((u % 1000) / 1000f, out r, out g, out b);
                }
                break;
                default:           r = g = b = 1f; break;
            }
        }

        /// <summary>
        /// Maps a phase to a colour by blending between stops in a loop. For example, with four
        /// stops and u = 1.3: the fraction is 0.3, x = 1.2, segment 1, f = 0.2, eased to 0.104, so
        /// the colour is 10.4% of the way from stop 1 to stop 2.
        /// </summary>
        private static void Gradient(float[][] stops, float u, out float r, out float g, out float b)
        {
            // Only the fractional part counts, so any phase, including a negative one, maps into
            // one cycle.
            u -= (float)Math.Floor(u);
            float x = u * stops.Length;
            int seg = (int)x;
            float f = x - seg;
            // Smoothstep easing: f = 0.5 stays 0.5, but values near 0 or 1 are flattened, so the
            // colour rests briefly on each stop.
            f = f * f * (3f - 2f * f);
            // The modulo wraps the last segment back to the first stop, so the cycle has no jump.
            float[] a = stops[seg % stops.Length];
            float[] c = stops[(seg + 1) % stops.Length];
            r = a[0] + (c[0] - a[0]) * f;
            g = a[1] + (c[1] - a[1]) * f;
            b = a[2] + (c[2] - a[2]) * f;
        }

        /// <summary>
        /// Full-saturation hue to RGB. For example, h = 0.5 gives x = 3, sector 3, f = 0, which is
        /// r 0, g 1, b 1.
        /// </summary>
        private static void Hsv(float h, out float r, out float g, out float b)
        {
            float x = h * 6f;
            int i = (int)x;
            float f = x - i;
            float q = 1f - f;
            // The modulo folds h = 1.0 (sector 6) back into sector 0, so it gives the same red as
            // h = 0.
            switch (i % 6)
            {
                case 0: r = 1f; g = f;  b = 0f; break;
                case 1: r = q;  g = 1f; b = 0f; break;
                case 2: r = 0f; g = 1f; b = f;  break;
                case 3: r = 0f; g = q;  b = 1f; break;
                case 4: r = f;  g = 0f; b = 1f; break;
                default: r = 1f; g = 0f; b = q;  break;
            }
        }

        /// <summary>
        /// One stopwatch for the whole process. Every timing in this class (debounce, rechecks,
        /// poll intervals, animation phase) is in its seconds.
        /// </summary>
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        // "60, 120" -> x 60, y 120 (one config line per sub-plugin)
        public static void ParseOffset(string text, out float x, out float y)
        {
            // Both values start at 0, so an empty string, or a part that doesn't parse, leaves
            // that axis at 0, because TryParse writes 0 on failure.
            x = 0f; y = 0f;
            if (string.IsNullOrEmpty(text)) return;
            // Brackets are removed and semicolons count as commas. For example, "(60; 120)"
            // becomes "60, 120", which gives x 60 and y 120.
            string[] p = text.Replace("(", string.Empty).Replace(")", string.Empty).Replace(";", ",").Split(',');
            // The invariant culture makes "1.5" parse the same under any system locale.
            if (p.Length >= 1) float.TryParse(p[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out x);
            if (p.Length >= 2) float.TryParse(p[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out y);
        }

        // ------------------------------------------------------ shared settings toggles

        private static object StaticField(Assembly asm, string type, string field)
        {
            // Returns null whenever the assembly, the type or the field is missing; callers check
            // for null instead of catching.
            Type t = asm == null ? null : asm.GetType(type);
            FieldInfo fi = t == null ? null : t.GetField(field, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            return fi == null ? null : fi.GetValue(null);
        }

        // grab the mods' OWN config entries so the .cfg files are inert
        private void FindModEntries()
        {
            try
            {
                _cruiserDisplayTime = StaticField(_asmCruiser, "CruiserScrapCounter.Plugin", "DisplayTime");
                _cruiserOffX = StaticField(_asmCruiser, "CruiserScrapCounter.Plugin", "OffsetX");
                _cruiserOffY = StaticField(_asmCruiser, "CruiserScrapCounter.Plugin", "OffsetY");
                object shipCfg = StaticField(_asmShip, "ShipLootCruiser.ShipLootCruiser", "config");
                // The ship sub-plugin keeps DisplayTime as an instance field on its static config
                // object, so it takes a second reflection step.
                FieldInfo f = shipCfg == null ? null : shipCfg.GetType().GetField("DisplayTime", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                _shipDisplayTime = f == null ? null : f.GetValue(shipCfg);
            }
            catch (Exception e) { Logger.LogWarning("Could not find the mods' own settings: " + e.Message); }
        }

        /// <summary>
        /// Writes the shared display time and the Cruiser offset into the sub-plugins' own config
        /// entries. The ship offset goes through ConfigureShip as static fields instead.
        /// </summary>
        private void PushShared()
        {
            float cx, cy;
            ParseOffset(_cruiserOffset.Value, out cx, out cy);
            SetEntry(_cruiserDisplayTime, _displayTime.Value);
            SetEntry(_shipDisplayTime, _displayTime.Value);
            SetEntry(_cruiserOffX, cx);
            SetEntry(_cruiserOffY, cy);
        }

        // ConfigEntry<T>.BoxedValue = v
        private void SetEntry(object entry, float value)
        {
            if (entry == null) return;
            // BoxedValue is set with a float, so this only works for entries whose type is float.
            try { entry.GetType().GetProperty("BoxedValue").SetValue(entry, value, null); }
            catch (Exception e) { Logger.LogWarning("Could not apply a shared setting: " + e.Message); }
        }

        // ---------------------------------------------------------------- mod configuration

        private void ConfigureCruiser(Assembly asm)
        {
            try
            {
                // Set throws on any missing field, so one renamed field stops the rest of this
                // method; the catch logs it.
                Type t = asm.GetType("CruiserScrapCounter.CruiserScanPatch");
                SetRow(t, "Cruiser", _cruiserText, _cruiserLine);
                SetRow(t, "Count", _countText, _countLine);
                // The inverse of Scan Bodies: with Scan Bodies off, ExcludeBodies is true.
                Set(asm.GetType("CruiserScrapCounter.LootTracker"), "ExcludeBodies", !_scanBodies.Value);
            }
            catch (Exception e)
            {
                Logger.LogError("Could not configure CruiserScrapCounter: " + e);
            }
        }

        private void ConfigureQuota()
        {
            string ql, ol;
            // "OVERTIME" is the fallback, so a Labels value without a comma keeps the default
            // overtime label.
            Split2(_labels.Value, "OVERTIME", out ql, out ol);
            QuotaTracker.QuotaLabel = ql;
            QuotaTracker.OvertimeLabel = ol;
            float qx, qy;
            ParseOffset(_quotaOffset.Value, out qx, out qy);
            QuotaTracker.OffsetX = qx;
            QuotaTracker.OffsetY = qy;
            QuotaTracker.AutoDisplay = _autoDisplay.Value;
            // The inverse of DeadDisplay: with DeadDisplay on, the quota HUD is not hidden while
            // dead.
            QuotaTracker.HideWhenDead = !_deadDisplay.Value;
            QuotaTracker.QuotaTextHas = _quotaText.Has; QuotaTracker.QuotaTextR = _quotaText.R; QuotaTracker.QuotaTextG = _quotaText.G; QuotaTracker.QuotaTextB = _quotaText.B;
            QuotaTracker.QuotaLineHas = _quotaLine.Has; QuotaTracker.QuotaLineR = _quotaLine.R; QuotaTracker.QuotaLineG = _quotaLine.G; QuotaTracker.QuotaLineB = _quotaLine.B;
            QuotaTracker.OvertimeTextHas = _overtimeText.Has; QuotaTracker.OvertimeTextR = _overtimeText.R; QuotaTracker.OvertimeTextG = _overtimeText.G; QuotaTracker.OvertimeTextB = _overtimeText.B;
            QuotaTracker.OvertimeLineHas = _overtimeLine.Has; QuotaTracker.OvertimeLineR = _overtimeLine.R; QuotaTracker.OvertimeLineG = _overtimeLine.G; QuotaTracker.OvertimeLineB = _overtimeLine.B;
        }

        private void ConfigureAuto()
        {
            // Each comparison must come before the assignment below it. A per-game override
            // (Session*) is dropped only when the config value really changed, so a /finalscan or
            // /autoscan -c toggle survives unrelated setting edits.
            if (AutoScan.FinalScanSetting != _finalScan.Value) AutoScan.SessionFinal = null;
            AutoScan.FinalScanSetting = _finalScan.Value;
            AutoScan.FinalFormat = _finalFormat.Value;
            if (AutoScan.AutoCruiserScan != _cruiserChat.Value) AutoScan.SessionCruiser = null;  // config change wins over an /autoscan -c for this game
            if (AutoScan.ChatAutoScan != _chatScan.Value) AutoScan.SessionScan = null;
            AutoScan.ChatAutoScan = _chatScan.Value;
            AutoScan.AutoCruiserScan = _cruiserChat.Value;
            AutoScan.DayStart = _dayStart.Value;
            AutoScan.IntervalScan = _interval.Value;
            AutoScan.CruiserIntervalScan = _cruiserInterval.Value;
            AutoScan.ScanFormat = _scanFormat.Value;
            AutoScan.CruiserFormat = _cruiserScanFormat.Value;
            AutoScan.DayStartDelay = _dayDelay.Value;
            AutoScan.ScanBodies = _scanBodies.Value;
            AutoScan.AnnounceColor = _announceColor.Value;
        }

        private void InstallQuotaTracker()
        {
            QuotaTracker.Info = m => Logger.LogInfo(m);
            QuotaTracker.Warn = m => Logger.LogWarning(m);
            // QuotaTracker reports item changes through MarkDirty, which starts the same timed
            // refresh sequence as the loot hooks.
            QuotaTracker.ItemsChanged = MarkDirty;
            // Only a flag is set here; the Harmony patches are applied later in
            // InstallAnimationHooks, together with the other hooks.
            _quotaInstallPending = true;
        }

        private void ConfigureShip(Assembly asm)
        {
            try
            {
                // These values are written as static fields on the ship sub-plugin's patcher type;
                // a missing field throws and is logged.
                Type t = asm.GetType("ShipLootCruiser.Patches.HudManagerPatcher");
                SetRow(t, "Ship", _shipText, _shipLine);
                float sx, sy;
                ParseOffset(_shipOffset.Value, out sx, out sy);
                Set(t, "OffsetX", sx);
                Set(t, "OffsetY", sy);
                // The literal two characters backslash and n typed in the config become a real
                // line break in the ship template.
                Set(t, "Template", _shipFormat.Value.Replace("\\n", "\n"));
                Set(t, "ShowAnywhere", _shipAnywhere.Value);
                Set(t, "ExcludeBodies", !_scanBodies.Value);
                Set(t, "CacheSeconds", _shipCache.Value);
                Set(t, "LogTiming", _logTiming.Value);
            }
            catch (Exception e)
            {
                Logger.LogError("Could not configure ShipLootCruiser: " + e);
            }
        }

        // the eight static color fields of one HUD row: <prefix>TextHas/R/G/B and <prefix>LineHas/R/G/B
        private static void SetRow(Type t, string prefix, ColorCfg text, ColorCfg line)
        {
            // Writes eight static fields named after the prefix, for example "Cruiser" gives
            // CruiserTextHas, CruiserTextR and so on up to CruiserLineB.
            Set(t, prefix + "TextHas", text.Has);
            Set(t, prefix + "TextR", text.R);
            Set(t, prefix + "TextG", text.G);
            Set(t, prefix + "TextB", text.B);
            Set(t, prefix + "LineHas", line.Has);
            Set(t, prefix + "LineR", line.R);
            Set(t, prefix + "LineG", line.G);
            Set(t, prefix + "LineB", line.B);
        }

        private static void Set(Type t, string field, object value)
        {
            // Only static fields are searched, public or not; instance fields are never matched.
            FieldInfo fi = t.GetField(field, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            // Throws instead of skipping, so a renamed field shows up in the caller's error log.
            if (fi == null) throw new MissingFieldException(t.FullName, field);
            fi.SetValue(null, value);
        }

        // ------------------------------------------------------------- per-frame work

        private static void HudUpdate()
        {
            // Static Harmony postfix on the hooked Update methods; it does nothing until Awake has
            // set _self.
            if (_self != null) _self.Frame();
        }

        private void BeforeRender()
        {
            // Subscribed to Application.onBeforeRender, so Frame also runs in frames where none of
            // the hooked Update methods ran.
            Frame();
        }

        // every hook calls this; the work below runs once per frame
        private void Frame()
        {
            // After one exception the whole per-frame pipeline stays off, so it doesn't log the
            // same error every frame.
            if (_frameBroken) return;
            try
            {
                // Setting changes made on other threads are applied here on the main thread.
                if (_changed) Reconfigure();
                // The ticks run on every Frame call, before the once-per-frame guard, so they run
                // once for each hook that fires in a frame.
                for (int i = 0; i < _ticks.Count; i++) _ticks[i]();
                int frame = Time.frameCount;
                // Everything below runs at most once per Unity frame, however many hooks call
                // Frame.
                if (frame == _autoFrame) return;
                _autoFrame = frame;
                double now = Clock.Elapsed.TotalSeconds;
                PollScanButton(now);
                // The mode is re-resolved every half second, or at once after a right-click.
                if (_pickNew || now >= _nextResolve)
                {
                    _nextResolve = now + 0.5;
                    ApplyMode(Resolve(), false);
                }
                // Palette colours are computed after the mode is applied, so a mode change shows
                // in the same frame.
                CustomColors();
                QuotaTracker.Tick();
                AutoDisplayTick();
                DeadHudTick(now);
                AutoScan.Update();
            }
            catch (Exception e)
            {
                // Setting the flag before logging keeps later frames from running into the same
                // error.
                _frameBroken = true;
                Logger.LogError("Per-frame updates stopped: " + e);
            }
        }

        // ------------------------------------------------- our own quota + HUD button sync

        // Event-driven quota refresh: kicked by every event likely to change the numbers,
        // multiple attempts because events can arrive before the game updates its own values.
        internal static void MarkDirty()
        {
            // Static, so postfixes and the QuotaTracker callback can call it without an instance.
            UltimateScanPlugin p = _self;
            if (p == null) return;
            p.Kick(Clock.Elapsed.TotalSeconds);
        }

        private void Kick(double now)
        {
            // Every new event restarts the sequence. For example, an event at t = 10 gives an
            // immediate refresh, then follow-ups at 10.12, 10.30 and 10.60, because
            // AutoDisplayTick advances the stages.
            _dirty = true;
            _eventTime = now;
            _recheckStage = 0;
            // The first follow-up is 0.12 s after the event; the later times are measured from
            // _eventTime, not from the previous check.
            _recheckAt = now + 0.12;
        }

        // entering / leaving the facility or the ship and dying each kick a HUD refresh
        private void PollPlayerState(double now)
        {
            // Reads the player at most every 0.05 s.
            if (now < _nextPoll) return;
            _nextPoll = now + 0.05;
            object p = Game.Player();
            if (p == null) return;
            // For example, a dead player inside the facility gives 1 | 4 = 5.
            int s = (Rf.Bool(p, "isInsideFactory", false) ? 1 : 0)
                  | (Rf.Bool(p, "isInHangarShipRoom", false) ? 2 : 0)
                  | (Rf.Bool(p, "isPlayerDead", false) ? 4 : 0);
            if (s == _lastPlayerState) return;
            // The first reading only records the state, so starting the game doesn't count as a
            // change.
            bool first = _lastPlayerState < 0;
            _lastPlayerState = s;
            // Any change of place or of alive/dead state triggers a full event refresh.
            if (!first) Kick(now);
        }
        // diagnostic: is the ship counter object active?
        private static string DescribeCounter(Type host)
        {
            try
            {
                // Reads the ship sub-plugin's static _totalCounter and reports its activeSelf and
                // activeInHierarchy. Any failure gives an empty string, so the log line stays
                // usable.
                FieldInfo f = host.GetField("_totalCounter", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                object counter = f.GetValue(null);
                return "[counter activeSelf=" + Rf.Get(counter, "activeSelf") + ", activeInHierarchy=" + Rf.Get(counter, "activeInHierarchy") + "]";
            }
            catch (Exception) { return string.Empty; }
        }

        // while dead, HUD rows are moved to a visible part of the screen; back to normal when alive
        private void DeadHudTick(double now)
        {
            // Checked every 0.5 s; the rows are lifted or put back only at those times.
            if (now < _nextDeadHud) return;
            _nextDeadHud = now + 0.5;
            // Debug Color Cycle counts as not dead here, so the HUDs stay in their normal place
            // while modes are being stepped through.
            bool dead = _deadDisplay.Value && !_debugCycle.Value && Rf.Bool(Game.Player(), "isPlayerDead", false);
            if (!dead)
            {
                if (DeadHud.Active)
                {
                    DeadHud.Restore();
                    Logger.LogInfo("DeadDisplay: HUD rows put back.");
                }
                return;
            }
            // The list starts with the quota rows; the ship counter and the Cruiser rows are added
            // to it when their fields exist.
            List<GameObject> rows = QuotaTracker.Rows();
            object ship = StaticField(_asmShip, "ShipLootCruiser.Patches.HudManagerPatcher", "_totalCounter");
            if (ship is GameObject) rows.Add((GameObject)ship);
            GameObject[] cruiser = StaticField(_asmCruiser, "CruiserScrapCounter.CruiserScanPatch", "_counters") as GameObject[];
            if (cruiser != null) rows.AddRange(cruiser);
            // Lift returns how many rows it moved, so a tick that moves none writes nothing to the
            // log.
            int moved = DeadHud.Lift(rows);
            if (moved > 0) Logger.LogInfo("DeadDisplay: moved " + moved + " HUD row(s) to a visible part of the screen.");
        }

        private void AutoDisplayTick()
        {
            // Refreshes the HUDs on two paths: a fast event path started by Kick, and a backup
            // timer every AutoDisplay Interval. Both share the Cruiser and ship blocks below.
            double now = Clock.Elapsed.TotalSeconds;
            if (_autoDisplay.Value)
            {
                PollPlayerState(now);
                if (CruiserWatch.Poll(now)) Kick(now);         // a moved item may be its first scan today
            }
            // All three conditions have to hold to skip: no pending event, neither backup timer
            // due, and no follow-up due.
            if (!_dirty && now < _nextCruiserAuto && now < _nextShipAuto)
                if (!(_recheckAt > 0 && now >= _recheckAt)) return;      // nothing pending, nothing due

            object player = Game.Player();
            if (player == null) return;
            // While dead with DeadDisplay off, nothing refreshes. The event flags stay set until
            // the player is alive again or DeadDisplay is turned on.
            bool dead = Rf.Bool(player, "isPlayerDead", false);
            if (dead && !_deadDisplay.Value) return;

            bool inShip = Rf.Bool(player, "isInHangarShipRoom", false);
            // Interval floor of 0.5 s, the lowest value the config allows.
            float iv = Math.Max(0.5f, _autoSec.Value);
            if (dead && !_deadLogged)
            {
                _deadLogged = true;
                Logger.LogInfo("DeadDisplay: you are dead - the HUDs keep refreshing for you.");
            }
            // Being alive resets the once-per-death log flags.
            if (!dead) { _deadLogged = false; _deadShipOk = _deadCruiserOk = false; }

            // event refresh: shortly after a loot event, and the follow-up attempts a bit later
            bool quickDue = (_dirty && now - _lastEventRefresh >= 0.03) ||
                            (_recheckAt > 0 && now >= _recheckAt);
            // The flag is cleared and the follow-up stage advanced only on a tick that actually
            // refreshes.
            if (quickDue)
            {
                _dirty = false;
                if (_recheckAt > 0 && now >= _recheckAt)
                {
                    // Stage 1 schedules eventTime + 0.30, stage 2 schedules eventTime + 0.60, and
                    // after the third follow-up _recheckAt becomes 0, which ends the sequence.
                    _recheckStage++;
                    _recheckAt = _recheckStage == 1 ? _eventTime + 0.30 :
                                 _recheckStage == 2 ? _eventTime + 0.60 : 0.0;
                }
                _lastEventRefresh = now;
            }
            // An event refresh forces both HUDs, whatever their backup timers say.
            bool cruDue = quickDue || now >= _nextCruiserAuto;
            bool shipDue = quickDue || now >= _nextShipAuto;

            // Cruiser counter: its own Postfix hides the HUD while dead, so the intent is flipped
            // around the call only
            if (_asmCruiser != null && _autoDisplay.Value && cruDue && (dead || !inShip))
            {
                // The backup timer restarts on every refresh attempt, even one that throws.
                _nextCruiserAuto = now + iv;
                FieldInfo fi = null;
                bool saved = false;
                try
                {
                    if (_cruiserPostfix == null) _cruiserPostfix = _asmCruiser.GetType("CruiserScrapCounter.CruiserScanPatch").GetMethod("Postfix", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                    if (dead)
                    {
                        fi = player.GetType().GetField("isInsideFactory", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                        // The player's isInsideFactory is set to false for the duration of the
                        // call and restored in finally, so the game's own value survives an
                        // exception.
                        if (fi != null) { saved = (bool)fi.GetValue(player); fi.SetValue(player, false); }
                    }
                    // The sub-plugin's Postfix is called with no arguments, as a plain refresh.
                    _cruiserPostfix.Invoke(null, null);
                    if (dead && !_deadCruiserOk) { _deadCruiserOk = true; Logger.LogInfo("DeadDisplay: Cruiser counter refreshed while dead."); }
                }
                catch (Exception e) { if (!_autoWarnCruiser) { _autoWarnCruiser = true; Logger.LogWarning("Cruiser AutoDisplay: " + (e.InnerException ?? e).Message); } }
                finally { if (fi != null) { try { fi.SetValue(player, saved); } catch (Exception) { } } }
            }

            // ship total: Refresh() hides itself while dead - flip the same intent as the Cruiser one
            if (_asmShip != null && _autoDisplay.Value && shipDue && (dead || inShip || _shipAnywhere.Value || Game.InOrbit()))
            {
                // The ship total refreshes in the ship, in orbit, anywhere with Show Anywhere, or
                // while dead.
                _nextShipAuto = now + iv;
                FieldInfo fi = null;
                bool saved = false;
                try
                {
                    Type t = _asmShip.GetType("ShipLootCruiser.Patches.HudManagerPatcher");
                    if (_shipRefresh == null) _shipRefresh = t.GetMethod("Refresh", BindingFlags.NonPublic | BindingFlags.Static);
                    // Refresh is skipped until a HUDManager instance exists, for example on the
                    // main menu.
                    if (Rf.Instance("HUDManager") != null)
                    {
                        fi = t.GetField("ShowAnywhere", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                        // While dead, ShowAnywhere is forced on just for this call; it is restored
                        // in finally only in the dead case, so the alive setting is never touched.
                        if (dead && fi != null) { saved = (bool)fi.GetValue(null); fi.SetValue(null, true); }
                        _shipRefresh.Invoke(null, null);
                        if (dead && !_deadShipOk) { _deadShipOk = true; Logger.LogInfo("DeadDisplay: ship total refreshed while dead. " + DescribeCounter(t)); }
                    }
                }
                catch (Exception e) { if (!_autoWarnShip) { _autoWarnShip = true; Logger.LogWarning("Ship AutoDisplay: " + (e.InnerException ?? e).Message); } }
                finally { if (dead && fi != null) { try { fi.SetValue(null, saved); } catch (Exception) { } } }
            }
        }

        // ------------------------------------------------------------- animation hooks

        // Per-frame hooks: HUDManager.Update, StartOfRound.Update, PlayerControllerB.Update
        // and Application.onBeforeRender. Plus the quota tracker, Auto Terminal Scan,
        // right-click and loot movement hooks.
        private void InstallAnimationHooks()
        {
            // Each hook group has its own try and adds to the ok and fail lists, so one missing
            // game method doesn't stop the others. Harmony is reached only by reflection.
            List<string> ok = new List<string>();
            List<string> fail = new List<string>();
            try
            {
                List<MethodInfo> ticks = new List<MethodInfo>();
                Assembly[] asms = { _asmCruiser, _asmShip };
                for (int i = 0; i < asms.Length; i++)
                {
                    if (asms[i] == null) continue;
                    Type u = asms[i].GetType("UltimateScan.Util");
                    MethodInfo tick = u == null ? null : u.GetMethod("Tick", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                    if (tick == null) continue;
                    ticks.Add(tick);
                    _ticks.Add((Action)Delegate.CreateDelegate(typeof(Action), tick));
                }
                ticks.Add(typeof(UltimateStyle).GetMethod("Tick"));
                _ticks.Add(UltimateStyle.Tick);

                Type harmonyType = Type.GetType("HarmonyLib.Harmony, 0Harmony");
                Type hmType = Type.GetType("HarmonyLib.HarmonyMethod, 0Harmony");
                MethodInfo patch = null;
                foreach (MethodInfo m in harmonyType.GetMethods())
                {
                    // Picks the first public Patch overload whose first parameter is a MethodBase
                    // and that has more than two parameters. In that overload the third argument
                    // is the postfix.
                    if (m.Name == "Patch" && m.GetParameters().Length > 2 && m.GetParameters()[0].ParameterType == typeof(MethodBase)) { patch = m; break; }
                }
                if (patch == null) throw new MissingMethodException("Harmony.Patch");
                // A separate Harmony ID for each group lets SelfCheck tell the groups apart by
                // owner.
                object harmony = Activator.CreateInstance(harmonyType, new object[] { "UltimateScan.Hud" });
                MethodInfo afterUpdate = typeof(UltimateScanPlugin).GetMethod("HudUpdate", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);

                string[][] hosts = {
                    new[] { "HUDManager, Assembly-CSharp", "Update" },
                    new[] { "StartOfRound, Assembly-CSharp", "Update" },
                    new[] { "GameNetcodeStuff.PlayerControllerB, Assembly-CSharp", "Update" }
                };
                for (int h = 0; h < hosts.Length; h++)
                {
                    string name = hosts[h][0].Split(',')[0] + "." + hosts[h][1];
                    try
                    {
                        Type host = Type.GetType(hosts[h][0]);
                        MethodInfo target = host == null ? null : host.GetMethod(hosts[h][1], BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                        if (target == null) throw new MissingMethodException(name);
                        // All other slots, including the prefix in slot 1, stay null, so only a
                        // postfix is added.
                        object[] args0 = new object[patch.GetParameters().Length];
                        args0[0] = target;
                        args0[2] = Activator.CreateInstance(hmType, new object[] { afterUpdate });
                        patch.Invoke(harmony, args0);

                        // Each sub-plugin's Tick and UltimateStyle.Tick are also added as
                        // postfixes on the same Update method.
                        foreach (MethodInfo tick in ticks)
                        {
                            object[] a = new object[patch.GetParameters().Length];
                            a[0] = target;
                            a[2] = Activator.CreateInstance(hmType, new object[] { tick });
                            patch.Invoke(harmony, a);
                        }
                        ok.Add(name);
                    }
                    catch (Exception e)
                    {
                        fail.Add(name + " (" + e.Message + ")");
                    }
                }
            }
            catch (Exception e)
            {
                fail.Add("setup (" + e.Message + ")");
            }

            // the quota tracker's own hooks
            if (_quotaInstallPending)
            try
            {
                Type hmType = Type.GetType("HarmonyLib.HarmonyMethod, 0Harmony");
                Type harmonyType = Type.GetType("HarmonyLib.Harmony, 0Harmony");
                MethodInfo patch = null;
                foreach (MethodInfo m in harmonyType.GetMethods())
                    if (m.Name == "Patch" && m.GetParameters().Length > 2 && m.GetParameters()[0].ParameterType == typeof(MethodBase)) { patch = m; break; }
                object harmony = Activator.CreateInstance(harmonyType, new object[] { "UltimateScan.QuotaTracker" });
                // QuotaTracker applies its own patches with the Harmony instance, the Patch method
                // and the HarmonyMethod type passed in.
                QuotaTracker.Install(harmony, patch, hmType);
                ok.Add("QuotaTracker");
            }
            catch (Exception e)
            {
                fail.Add("QuotaTracker (" + e.Message + ")");
            }

            // Auto Terminal Scan hooks
            try
            {
                Type hmType = Type.GetType("HarmonyLib.HarmonyMethod, 0Harmony");
                Type harmonyType = Type.GetType("HarmonyLib.Harmony, 0Harmony");
                MethodInfo patch = null;
                foreach (MethodInfo m in harmonyType.GetMethods())
                    if (m.Name == "Patch" && m.GetParameters().Length > 2 && m.GetParameters()[0].ParameterType == typeof(MethodBase)) { patch = m; break; }
                object harmony = Activator.CreateInstance(harmonyType, new object[] { "UltimateScan.AutoScan" });
                // The failure text says "landing hook" but covers anything AutoScan.Install
                // throws.
                AutoScan.Install(harmony, patch, hmType);
            }
            catch (Exception e)
            {
                fail.Add("AutoScan landing hook (" + e.Message + ")");
            }

            // right-click: a Harmony Postfix on HUDManager.PingScan_performed. It is
            // deliberately NOT a Prefix and returns void, so it cannot cancel other mods.
            try
            {
                Type hmType = Type.GetType("HarmonyLib.HarmonyMethod, 0Harmony");
                Type harmonyType = Type.GetType("HarmonyLib.Harmony, 0Harmony");
                MethodInfo patch = null;
                foreach (MethodInfo m in harmonyType.GetMethods())
                    if (m.Name == "Patch" && m.GetParameters().Length > 2 && m.GetParameters()[0].ParameterType == typeof(MethodBase)) { patch = m; break; }
                object harmony = Activator.CreateInstance(harmonyType, new object[] { "UltimateScan.Input" });
                Type hud = Rf.T("HUDManager");
                MethodInfo perf = hud == null ? null : hud.GetMethod("PingScan_performed", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (perf != null)
                {
                    object[] ha = new object[patch.GetParameters().Length];
                    ha[0] = perf;
                    // AfterRightClick is found by name, so renaming it would leave a null method
                    // inside the HarmonyMethod.
                    ha[2] = Activator.CreateInstance(hmType, new object[] { typeof(UltimateScanPlugin).GetMethod("AfterRightClick", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static) });
                    patch.Invoke(harmony, ha);
                    ok.Add("right-click");
                }
                else fail.Add("HUDManager.PingScan_performed");

                // loot actually moving -> HUD refresh, Postfix on the item's own methods
                Type gb = Rf.T("GrabbableObject");
                int lootHooks = 0;
                string[] setters = { "GrabItem", "DiscardItem", "SetObjectAsNoLongerHeld", "OnBroughtToShip", "EquipItem", "PocketItem" };
                for (int s = 0; s < setters.Length; s++)
                {
                    // DeclaredOnly matches only methods that GrabbableObject declares itself, so
                    // inherited or missing ones are skipped by the null check.
                    MethodInfo m = gb == null ? null : gb.GetMethod(setters[s], BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                    if (m == null) continue;
                    try
                    {
                        object[] a = new object[patch.GetParameters().Length];
                        a[0] = m;
                        a[2] = Activator.CreateInstance(hmType, new object[] { typeof(UltimateScanPlugin).GetMethod("AfterLootMoved", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static) });
                        patch.Invoke(harmony, a);
                        lootHooks++;
                    }
                    catch (Exception) { }
                }
                // the player's own drop / place calls
                Type pcb = Type.GetType("GameNetcodeStuff.PlayerControllerB, Assembly-CSharp");
                string[] drops = { "PlaceGrabbableObject", "DiscardHeldObject", "ThrowObjectClientRpc", "PlaceObjectClientRpc" };
                for (int d = 0; d < drops.Length; d++)
                {
                    try
                    {
                        // The same AfterLootMoved postfix goes on the player's drop and place
                        // methods; Harmony then passes the player, not an item, as __instance.
                        MethodInfo m = pcb == null ? null : pcb.GetMethod(drops[d], BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                        if (m == null) continue;
                        object[] a = new object[patch.GetParameters().Length];
                        a[0] = m;
                        a[2] = Activator.CreateInstance(hmType, new object[] { typeof(UltimateScanPlugin).GetMethod("AfterLootMoved", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static) });
                        patch.Invoke(harmony, a);
                        lootHooks++;
                    }
                    catch (Exception) { }
                }
                if (lootHooks > 0) ok.Add("instant refresh (" + lootHooks + " loot hooks)");
                else fail.Add("loot movement hooks (HUDs refresh on the interval only)");
            }
            catch (Exception e)
            {
                fail.Add("input hooks (" + e.Message + ")");
            }

            try
            {
                EventInfo ev = typeof(Application).GetEvent("onBeforeRender", BindingFlags.Public | BindingFlags.Static);
                if (ev == null) throw new MissingMemberException("Application.onBeforeRender");
                // BeforeRender is bound to this instance and wrapped in whatever delegate type the
                // event declares, found through reflection.
                Delegate del = Delegate.CreateDelegate(ev.EventHandlerType, this,
                    typeof(UltimateScanPlugin).GetMethod("BeforeRender", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
                ev.AddEventHandler(null, del);
                ok.Add("Application.onBeforeRender");
            }
            catch (Exception e)
            {
                fail.Add("onBeforeRender (" + e.Message + ")");
            }
            // Counts as installed if any one hook group worked; SelfCheck reports this flag.
            _hookInstalled = ok.Count > 0;
            if (ok.Count > 0) Logger.LogInfo("Animation hooks: " + string.Join(", ", ok.ToArray()));
            if (fail.Count > 0) Logger.LogWarning("Animation hooks not available: " + string.Join("; ", fail.ToArray()));
            if (ok.Count == 0) Logger.LogWarning("No per-frame hook could be installed: Rainbow, RGB and Negative will not animate (everything else works).");
        }

        // negative mode: read the screen behind each HUD row and use its complement.
        // WaitForEndOfFrame: reading the backbuffer mid-frame returns stale pixels.
        private IEnumerator SampleLoop()
        {
            // Both yield instructions are created once and reused on every pass.
            WaitForSeconds pause = new WaitForSeconds(0.15f);
            WaitForEndOfFrame endOfFrame = new WaitForEndOfFrame();
            while (true)
            {
                yield return pause;
                // The end-of-frame wait only happens when sampling is needed, so other modes cost
                // one 0.15 s wait per pass.
                if (_mode != Mode.Negative || _envBroken) continue;
                yield return endOfFrame;
                try { SampleRows(); }
                catch (Exception e)
                {
                    // Any read failure turns sampling off for the rest of the session instead of
                    // retrying every 0.15 s.
                    _envBroken = true;
                    Logger.LogWarning("Negative mode cannot read the screen (" + e.Message + "). It uses the opposite of your own colors instead.");
                }
            }
        }

        private void SampleRows()
        {
            // A 16 x 12 RGB24 texture, created once and kept for later reads.
            if (_probe == null) _probe = new Texture2D(16, 12, TextureFormat.RGB24, false);
            SampleOwn();
            Assembly[] asms = { _asmCruiser, _asmShip };
            for (int a = 0; a < asms.Length; a++)
            {
                if (asms[a] == null) continue;
                Type u = asms[a].GetType("UltimateScan.Util");
                // Each method is looked up on every pass; a sub-plugin without a Util type would
                // throw here and end sampling through SampleLoop's catch.
                MethodInfo getCount = u.GetMethod("RowCount");
                MethodInfo getText = u.GetMethod("TextAt");
                MethodInfo setEnv = u.GetMethod("SetEnv");
                int count = (int)getCount.Invoke(null, null);
                for (int i = 0; i < count; i++)
                {
                    TMP_Text label = getText.Invoke(null, new object[] { i }) as TMP_Text;
                    if (label == null) continue;
                    float sx, sy;
                    if (!ScreenPoint(label, out sx, out sy)) continue;
                    // Labels within 8 pixels of any screen edge are skipped.
                    if (sx < 8 || sy < 8 || sx > Screen.width - 8 || sy > Screen.height - 8) continue;
                    Color behind;
                    // AverageBehind gets the label's screen point and current colour. When it
                    // reports false, the row keeps its previous env colour.
                    if (!AverageBehind(sx, sy, label.color, out behind)) continue;
                    Color inv = Opposite(behind);
                    // smooth the inverse: without this every two-tone colour or scan flicker is copied straight across
                    string key = a + ":" + i;
                    Color prev;
                    // Each sample moves halfway to the new value. For example, from 0 to 1 it goes
                    // 0.5, then 0.75, then 0.875.
                    if (_envSmooth.TryGetValue(key, out prev))
                        inv = new Color(prev.r + (inv.r - prev.r) * 0.5f, prev.g + (inv.g - prev.g) * 0.5f, prev.b + (inv.b - prev.b) * 0.5f, 1f);
                    _envSmooth[key] = inv;
                    setEnv.Invoke(null, new object[] { i, inv.r, inv.g, inv.b });
                }
            }
        }

        // rows we drew ourselves (Cruiser / Count / Quota / Overtime / Ship)
        private void SampleOwn()
        {
            // Samples UltimateStyle's rows exactly as SampleRows does, with keys prefixed "own:"
            // so they never clash with the sub-plugins' "0:" and "1:" keys.
            int n = UltimateStyle.RowCount();
            for (int i = 0; i < n; i++)
            {
                TMP_Text label = UltimateStyle.TextAt(i);
                if (label == null) continue;
                float sx, sy;
                if (!ScreenPoint(label, out sx, out sy)) continue;
                if (sx < 8 || sy < 8 || sx > Screen.width - 8 || sy > Screen.height - 8) continue;
                Color behind;
                if (!AverageBehind(sx, sy, label.color, out behind)) continue;
                Color inv = Opposite(behind);
                string key = "own:" + i;
                Color prev;
                if (_envSmooth.TryGetValue(key, out prev))
                    inv = new Color(prev.r + (inv.r - prev.r) * 0.5f, prev.g + (inv.g - prev.g) * 0.5f, prev.b + (inv.b - prev.b) * 0.5f, 1f);
                _envSmooth[key] = inv;
                UltimateStyle.SetEnv(i, inv.r, inv.g, inv.b);
            }
        }

        // where a world-space HUD object is on screen (Y up)
        private static bool ScreenPoint(Component text, out float x, out float y)
        {
            // For a canvas missing or in ScreenSpaceOverlay mode, the transform position is
            // already in screen pixels, with y pointing up.
            Vector3 w = text.transform.position;
            x = w.x;
            y = w.y;
            object canvas = Prop(text, "canvas");
            if (canvas == null) return true;
            object mode = Prop(canvas, "renderMode");
            // A missing renderMode property is treated as overlay.
            if (mode == null || Convert.ToInt32(mode) == (int)RenderMode.ScreenSpaceOverlay) return true;
            object cam = Prop(canvas, "worldCamera");
            if (cam == null)
            {
                Type camType = Type.GetType("UnityEngine.Camera, UnityEngine.CoreModule");
                // Without a canvas camera, Camera.main is used, read through reflection as a
                // static property.
                cam = camType == null ? null : Prop(camType, "main", true);
            }
            if (cam == null) return false;
            MethodInfo toScreen = cam.GetType().GetMethod("WorldToScreenPoint", new[] { typeof(Vector3) });
            Vector3 sp = (Vector3)toScreen.Invoke(cam, new object[] { w });
            x = sp.x;
            y = sp.y;
            // A negative z means the point is behind the camera, so the row is skipped.
            return sp.z > 0f;
        }

        private static object Prop(object o, string name, bool isStatic = false)
        {
            // With isStatic, o must be a Type, and the property is read without an instance.
            Type t = isStatic ? (Type)o : o.GetType();
            PropertyInfo pi = t.GetProperty(name, BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance);
            return pi == null ? null : pi.GetValue(isStatic ? null : o, null);
        }

        // A true complement, with a fallback for mid-greys where it would land on grey again.
        public static Color Opposite(Color c)
        {
            // The complement of each channel, with luminance taken from the original colour using
            // the 0.299 / 0.587 / 0.114 weights.
            float r = 1f - c.r;
            float g = 1f - c.g;
            float b = 1f - c.b;
            float hi = Math.Max(r, Math.Max(g, b));
            float lo = Math.Min(r, Math.Min(g, b));
            float l = 0.299f * c.r + 0.587f * c.g + 0.114f * c.b;

            // Near-grey input would give near-grey output. For example, (0.5, 0.5, 0.5) has a
            // spread of 0 and a luminance of 0.5, so it gets near-black 0.05. A grey of 0.4 gets
            // near-white 0.95.
            if (hi - lo < 0.25f && Math.Abs(l - 0.5f) < 0.25f)
            {
                float black = (l < 0.5f) ? 0.95f : 0.05f;
                return new Color(black, black, black, 1f);
            }
            return new Color(r, g, b, 1f);
        }

        // reload the config when the file is edited while the game runs (debounced)
        private void WatchConfigFile()
        {
            try
            {
                // ConfigFilePath is read through reflection; without a path, file watching is
                // simply not set up.
                PropertyInfo pathProp = Config.GetType().GetProperty("ConfigFilePath");
                string path = pathProp == null ? null : pathProp.GetValue(Config, null) as string;
                if (string.IsNullOrEmpty(path)) return;
                MethodInfo reload = Config.GetType().GetMethod("Reload", Type.EmptyTypes);
                // The timer starts disarmed. Its callback runs on a thread-pool thread, so it only
                // reloads and sets _changed, leaving the real work to Frame.
                _debounce = new Timer(state =>
                {
                    try
                    {
                        if (reload != null) reload.Invoke(Config, null);
                        _changed = true;
                    }
                    catch (Exception) { }
                }, null, Timeout.Infinite, Timeout.Infinite);
                _watcher = new FileSystemWatcher(Path.GetDirectoryName(path), Path.GetFileName(path));
                _watcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size;
                // Each change event resets the timer to 500 ms, so the reload runs once, half a
                // second after the last write.
                _watcher.Changed += (sender, args) => _debounce.Change(500, Timeout.Infinite);
                _watcher.EnableRaisingEvents = true;
            }
            catch (Exception e)
            {
                Logger.LogWarning("Config file watching is unavailable: " + e.Message);
            }
        }

        // Logs what is really wired up, so a broken install is visible in BepInEx\LogOutput.log.
        private void SelfCheck()
        {
            try
            {
                // Collects every method patched under a Harmony owner ID starting with
                // "UltimateScan.", grouped by owner. It then logs, for each component, whether
                // that owner has any patches.
                Type hType = Type.GetType("HarmonyLib.Harmony, 0Harmony");
                MethodInfo getAll = hType.GetMethod("GetAllPatchedMethods", BindingFlags.Public | BindingFlags.Static);
                MethodInfo getInfo = hType.GetMethod("GetPatchInfo", BindingFlags.Public | BindingFlags.Static);
                Dictionary<string, List<string>> byOwner = new Dictionary<string, List<string>>();
                foreach (object o in (IEnumerable)getAll.Invoke(null, null))
                {
                    MethodBase m = (MethodBase)o;
                    object info = getInfo.Invoke(null, new object[] { m });
                    if (info == null) continue;
                    IEnumerable owners = info.GetType().GetProperty("Owners").GetValue(info, null) as IEnumerable;
                    if (owners == null) continue;
                    foreach (object o2 in owners)
                    {
                        string owner = o2 as string;
                        // Patches from other mods on the same methods are ignored; only owner IDs
                        // with this prefix are counted.
                        if (owner == null || !owner.StartsWith("UltimateScan.")) continue;
                        List<string> list;
                        if (!byOwner.TryGetValue(owner, out list)) byOwner[owner] = list = new List<string>();
                        list.Add(m.DeclaringType.Name + "." + m.Name);
                    }
                }
                Check("CruiserScrapCounter", _asmCruiser, "UltimateScan.CruiserScrapCounter", byOwner);
                // Checked with own = true: the quota hooks live in this assembly, so they are
                // checked even when no sub-plugin loaded.
                if (_quotaInstallPending) Check("QuotaTracker", _asmShip ?? _asmCruiser, "UltimateScan.QuotaTracker", byOwner, true);
                Check("ShipLootCruiser", _asmShip, "UltimateScan.OreoM.ShipLootCruiser", byOwner);
                Logger.LogInfo("Self-check: HUD hook " + (_hookInstalled ? "OK" : "not installed") +
                               ", color mode " + _mode + ".");
            }
            catch (Exception e)
            {
                Logger.LogWarning("Self-check could not run: " + e.Message);
            }
        }

        private void Check(string name, Assembly loaded, string owner, Dictionary<string, List<string>> byOwner, bool own = false)
        {
            // Sub-plugins that didn't load are skipped unless own is set, so a missing embedded
            // assembly doesn't log "NO active patches".
            if (loaded == null && !own) return;
            List<string> list;
            if (byOwner.TryGetValue(owner, out list) && list.Count > 0)
                Logger.LogInfo("Self-check: " + name + " OK, patched " + list.Count + " game method(s): " + string.Join(", ", list.ToArray()));
            else
                Logger.LogWarning("Self-check: " + name + " has NO active patches. A game update may have broken it.");
        }

        // ----------------------------------------------------------------- color parsing

        private static bool TryParseColor(string hex, out float r, out float g, out float b)
        {
            // All three channels start at 0, so a false result always leaves black, which callers
            // ignore through Has.
            r = g = b = 0f;
            if (string.IsNullOrEmpty(hex)) return false;
            hex = hex.Trim().TrimStart('#');
            // Six or eight hex digits are accepted, with or without '#'. Any other length, such as
            // three-digit shorthand, fails.
            if (hex.Length != 6 && hex.Length != 8) return false;
            int u;
            // Only the first six digits are parsed, so the last two of an eight-digit value are
            // ignored. For example, "#FF8000" gives r 1, g 128/255 ≈ 0.502, b 0.
            if (!int.TryParse(hex.Substring(0, 6), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out u)) return false;
            r = ((u >> 16) & 0xFF) / 255f;
            g = ((u >> 8) & 0xFF) / 255f;
            b = (u & 0xFF) / 255f;
            return true;
        }
    }
}
