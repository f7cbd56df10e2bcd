// Stand-in for the game's process with the BepInEx loader: loads the plug-ins of a game folder,
// builds the scene the plug-in looks for, runs frames in real time and reads the player's actions
// from standard input, one per line. Chat, the log and `hud` print to standard output.
//   dotnet run --project stubs/Host -- <game folder>
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

internal static class Program
{
    private const double Moment = 0.3;
    private const float FacilityDepth = -200f;
    private static readonly List<GrabbableObject> Items = new List<GrabbableObject>();
    private static GameObject _hud, _ship, _level;
    private static HUDManager _hudManager;
    private static StartOfRound _round;
    private static TimeOfDay _time;
    private static RoundManager _roundManager;
    private static GameNetworkManager _network;
    private static PlayerControllerB _player;
    private static DepositItemsDesk _desk;
    private static VehicleController _cruiser;

    private static int Main(string[] args)
    {
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
        Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
        string root = System.IO.Path.GetFullPath(args.Length > 0 ? args[0] : "game");
        Chainloader.Start(root);
        BuildScene();
        Frames(Moment);
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            Console.WriteLine("> " + line);
            if (line == "quit") break;
            try { Act(line); }
            catch (Exception e) { Console.WriteLine("host: " + e.Message); }
            Frames(Moment);
        }
        return 0;
    }

    private static void Frames(double seconds)
    {
        Stopwatch clock = Stopwatch.StartNew();
        do { Engine.Frame(); Thread.Sleep(15); } while (clock.Elapsed.TotalSeconds < seconds);
    }

    private static Transform Node(string name, Transform parent)
    {
        GameObject go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent, false);
        return go.transform;
    }

    private static T Make<T>(string name, Transform parent) where T : Component
    {
        return Node(name, parent).gameObject.AddComponent<T>();
    }

    // The HUD with its value counter (the row template: text plus a line), the ship, the game's
    // managers and the local player, in orbit.
    private static void BuildScene()
    {
        Transform systems = Node("Systems", null);
        Transform ui = Node("UI", systems);
        Transform canvas = Node("Canvas", ui);
        _hud = Node("IngamePlayerHUD", canvas).gameObject;
        Transform bottom = Node("BottomMiddle", _hud.transform);
        bottom.localPosition = new Vector3(960f, 200f, 0f);
        Image counter = Make<Image>("ValueCounter", bottom);
        Make<TextMeshProUGUI>("Text", counter.transform);

        _ship = Node("HangarShip", Node("Environment", null)).gameObject;
        GameObject managers = new GameObject("Managers");
        _hudManager = managers.AddComponent<HUDManager>();
        _round = managers.AddComponent<StartOfRound>();
        _time = managers.AddComponent<TimeOfDay>();
        _roundManager = managers.AddComponent<RoundManager>();
        _network = managers.AddComponent<GameNetworkManager>();
        _player = Make<PlayerControllerB>("Player", null);
        _network.localPlayerController = _player;
    }

    private static void Act(string line)
    {
        string[] w = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        string rest = line.Substring(w[0].Length).Trim();
        switch (w[0])
        {
            case "land": Land(rest); break;
            case "leave":
                _round.shipIsLeaving = true;
                Frames(Moment);
                _round.EndOfGame();
                EndLevel();
                break;
            case "scrap": Scrap(int.Parse(w[1]), w[2], w.Length > 3 && w[3] == "body"); break;
            case "cruiser":
                bool magneted = w.Length > 1 && w[1] == "magneted";
                if (_cruiser != null) Object.Destroy(_cruiser.gameObject);
                _cruiser = Make<VehicleController>("CompanyCruiser", magneted ? _ship.transform : Level().transform);
                _cruiser.magnetedToShip = magneted;
                Console.WriteLine("cruiser" + (magneted ? ", magneted to the ship" : string.Empty));
                break;
            case "move":
                GrabbableObject item = Item(w[1]);
                _player.currentlyHeldObjectServer = item;
                item.GrabItem();
                Place(item, w[2]);
                _player.DiscardHeldObject();
                break;
            case "desk":
                if (_desk == null) throw new InvalidOperationException("there is no desk here");
                _desk.AddObjectToDeskClientRpc(Item(w[1]));
                break;
            case "sell":
                if (_desk == null) throw new InvalidOperationException("there is no desk here");
                _desk.SellItemsClientRpc();
                Console.WriteLine("quota fulfilled: " + _time.quotaFulfilled);
                break;
            case "player": Player(w[1]); break;
            case "time": Clock(rest); break;
            case "quota":
                _time.profitQuota = int.Parse(w[1]);
                _time.quotaFulfilled = int.Parse(w[2]);
                _time.daysUntilDeadline = int.Parse(w[3]);
                if (w.Length > 4) _round.companyBuyingRate = float.Parse(w[4], CultureInfo.InvariantCulture);
                break;
            case "client": _hudManager.IsServer = false; break;
            case "host": _hudManager.IsServer = true; break;
            case "scan": _hudManager.PingScan_performed(); break;
            case "chat":
                if (!ChatCommandAPI.Command.Handle(rest)) _hudManager.AddTextMessageServerRpc(rest);
                break;
            case "backdrop":
                int rgb = int.Parse(w[1].TrimStart('#'), NumberStyles.HexNumber);
                Screen.Backdrop = new Color(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f, 1f);
                break;
            case "disconnect": _network.StartDisconnect(); break;
            case "wait": Frames(double.Parse(w[1], CultureInfo.InvariantCulture)); break;
            case "hud": PrintHud(); break;
            default: throw new ArgumentException("unknown action " + w[0]);
        }
    }

    // A moon: its level (an entrance whose exit lies down in the facility, or at the Company the
    // desk), then the doors open.
    private static void Land(string moon)
    {
        EndLevel();
        bool company = moon == "71 Gordion" || moon == "Gordion";
        // Every moon except the Company gets levelID 0 here, while in the game each moon has a
        // levelID of its own.
        _round.currentLevel = new SelectableLevel
        {
            PlanetName = company ? "71 Gordion" : moon,
            sceneName = company ? "CompanyBuilding" : moon.Substring(moon.LastIndexOf(' ') + 1),
            levelID = company ? 3 : 0
        };
        _round.randomMapSeed = new System.Random().Next(1, 100000000);
        _time.currentDayTime = 0f;
        _round.inShipPhase = false;
        if (company) _desk = Make<DepositItemsDesk>("DepositItemsDesk", Level().transform);
        else
        {
            EntranceTeleport entrance = Make<EntranceTeleport>("EntranceTeleport", Level().transform);
            entrance.isEntranceToBuilding = true;
            entrance.exitPoint = Node("ExitPoint", entrance.transform);
            entrance.exitPoint.localPosition = new Vector3(0f, FacilityDepth, 0f);
        }
        _roundManager.dungeonCompletedGenerating = true;
        _round.openingDoorsSequence();
        Console.WriteLine("landed on " + _round.currentLevel.PlanetName);
    }

    // The moon's level is gone with everything on it; the player is back in the ship.
    private static void EndLevel()
    {
        if (_level != null) Object.Destroy(_level);
        _level = null;
        _desk = null;
        _roundManager.dungeonCompletedGenerating = false;
        _player.isInsideFactory = false;
        _player.isInHangarShipRoom = true;
    }

    private static GameObject Level()
    {
        if (_level != null) return _level;
        if (_round.inShipPhase) throw new InvalidOperationException("the ship is in orbit");
        _level = new GameObject("Level");
        return _level;
    }

    private static void Scrap(int value, string place, bool body)
    {
        GrabbableObject g = body ? Make<RagdollGrabbableObject>("Body", null) : Make<GrabbableObject>("Scrap", null);
        g.itemProperties = new Item { itemName = g.name, isScrap = true };
        g.scrapValue = value;
        Place(g, place);
        Items.Add(g);
        Console.WriteLine((body ? "body " : "scrap ") + Items.Count + ": $" + value + " " + place);
    }

    private static void Place(GrabbableObject g, string place)
    {
        Transform parent = place == "ship" ? _ship.transform
            : place == "cruiser" ? (_cruiser != null ? _cruiser.transform : throw new InvalidOperationException("there is no cruiser"))
            : place == "inside" || place == "outside" ? Level().transform
            : throw new ArgumentException("unknown place " + place);
        g.transform.SetParent(parent, false);
        g.transform.localPosition = new Vector3(Items.Count * 2f, place == "inside" ? FacilityDepth : 0f, 0f);
        g.isInShipRoom = place == "ship";
        g.isInFactory = place == "inside";
    }

    private static GrabbableObject Item(string number)
    {
        int i = int.Parse(number) - 1;
        if (i < 0 || i >= Items.Count || Items[i] == null) throw new ArgumentException("no item " + number);
        return Items[i];
    }

    // Dying hides the player's HUD; reviving shows it again.
    private static void Player(string state)
    {
        switch (state)
        {
            case "inside": _player.isInsideFactory = true; _player.isInHangarShipRoom = false; break;
            case "outside": _player.isInsideFactory = false; _player.isInHangarShipRoom = false; break;
            case "ship": _player.isInsideFactory = false; _player.isInHangarShipRoom = true; break;
            case "dead": _player.isPlayerDead = true; _hud.SetActive(false); break;
            case "alive": _player.isPlayerDead = false; _hud.SetActive(true); break;
            default: throw new ArgumentException("unknown player state " + state);
        }
    }

    // "h:mm am/pm": the day runs from 6:00 am over numberOfHours hours of totalTime.
    private static void Clock(string text)
    {
        Match m = Regex.Match(text.ToLowerInvariant(), @"^(\d{1,2})(?::(\d{2}))?\s*(am|pm)$");
        if (!m.Success) throw new ArgumentException("time is h:mm am or pm");
        int minutes = int.Parse(m.Groups[1].Value) % 12 * 60 + (m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 0) + (m.Groups[3].Value == "pm" ? 720 : 0);
        if (minutes < 360) minutes += 1440;
        _time.currentDayTime = (minutes - 360) / 60f / _time.numberOfHours * _time.totalTime;
    }

    // Every row on screen: its text, text and line colour, position, and the object it hangs under.
    private static void PrintHud()
    {
        int shown = 0;
        foreach (TMP_Text t in Object.FindObjectsOfType<TMP_Text>())
        {
            if (string.IsNullOrEmpty(t.text)) continue;
            Transform row = t.transform.parent;
            Component[] lines = row.GetComponentsInChildren(typeof(Image), false);
            string line = lines.Length > 0 ? Hex(((Image)lines[0]).color) : "-";
            Console.WriteLine("hud: " + t.text.Replace("\n", "\\n") + " | text " + Hex(t.color) + " | line " + line
                + " | at " + (int)t.transform.position.x + "," + (int)t.transform.position.y + " | under " + row.parent.name);
            shown++;
        }
        if (shown == 0) Console.WriteLine("hud: (nothing)");
    }

    private static string Hex(Color c)
    {
        return "#" + ((int)Math.Round(c.r * 255)).ToString("X2") + ((int)Math.Round(c.g * 255)).ToString("X2") + ((int)Math.Round(c.b * 255)).ToString("X2");
    }
}
