// The stand-in game: the host's part of the game and of BepInEx's chainloader, on the stand-ins of
// stubs/Engine. It builds the game's scenes, runs frames, and takes the player's commands between them.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx;
using BepInEx.Logging;
using MenuLib.MonoBehaviors;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

namespace Game;

public sealed class GameHost
{
    readonly RunManager _run;
    readonly ManualLogSource _log = new("BepInEx");
    readonly Stopwatch _clock = Stopwatch.StartNew();
    double _lastFrame;
    MenuPageLobby? _lobbyPage;
    TruckScreenText? _truckScreen;
    readonly Dictionary<int, PlayerAvatar> _avatars = new();
    int _levelSerial;
    const string LevelKey = "Game.Level", LevelSerialKey = "Game.LevelSerial";

    /// <summary>With a port, the game joins the room of the stand-in server there.</summary>
    public GameHost(bool vanilla, string playerName = "Player", int? joinPort = null)
    {
        if (joinPort is { } port) PhotonNetwork.ConnectToRoom(port, playerName);
        var game = new GameObject("Game");
        Object.DontDestroyOnLoad(game);
        _run = game.AddComponent<RunManager>();
        game.AddComponent<MenuManager>();
        game.AddComponent<GameDirector>();
        game.AddComponent<LevelGenerator>();
        game.AddComponent<ChatManager>();
        TMP_Settings.defaultFontAsset = new TMP_FontAsset { name = "LiberationSans SDF" };
        LoadLevels(Path.Combine(AppContext.BaseDirectory, "levels.txt"));

        _run.LevelLoaded += BuildScene;
        _run.LevelLoaded += PublishLevel;
        if (!vanilla) LoadPlugins(Path.Combine(AppContext.BaseDirectory, "plugins"));
        _run.ChangeLevel(_run.levelMainMenu);
        Frame();
    }

    // -- The room: players' avatars and the master's level --------------

    /// <summary>An avatar for each player in the room, or for the one player offline.</summary>
    void SyncAvatars()
    {
        var players = PhotonNetwork.CurrentRoom?.PlayerList ?? [PhotonNetwork.LocalPlayer];
        foreach (var gone in _avatars.Keys.Where(a => players.All(p => p.ActorNumber != a)).ToList())
        {
            Object.Destroy(_avatars[gone].gameObject);
            _avatars.Remove(gone);
        }
        foreach (var p in players.Where(p => !_avatars.ContainsKey(p.ActorNumber)))
        {
            var go = new GameObject("Player Avatar " + p.NickName);
            Object.DontDestroyOnLoad(go);
            var avatar = _avatars[p.ActorNumber] = go.AddComponent<PlayerAvatar>();
            avatar.photonView = go.AddComponent<PhotonView>();
            avatar.photonView.OwnerActorNr = p.ActorNumber;
            avatar.playerName = p.NickName;
            avatar.isLocal = p.ActorNumber == PhotonNetwork.LocalPlayer.ActorNumber;
        }
    }

    /// <summary>The master's loads go through the room's properties, so every player, and one who joins later, follows.</summary>
    void PublishLevel(Level level)
    {
        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
        _levelSerial = (PhotonNetwork.CurrentRoom!.CustomProperties[LevelSerialKey] as int? ?? 0) + 1;
        PhotonNetwork.CurrentRoom.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { [LevelKey] = level.name, [LevelSerialKey] = _levelSerial });
    }

    void FollowMaster()
    {
        if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient) return;
        var props = PhotonNetwork.CurrentRoom!.CustomProperties;
        if (props[LevelSerialKey] is not int serial || serial == _levelSerial) return;
        _levelSerial = serial;
        var all = _run.levels.Concat([_run.levelMainMenu, _run.levelLobbyMenu, _run.levelLobby, _run.levelShop, _run.levelArena]);
        if (all.FirstOrDefault(l => l.name == props[LevelKey] as string) is { } level) _run.ChangeLevel(level);
    }

    bool Hosting()
    {
        if (SemiFunc.IsMasterClientOrSingleplayer()) return true;
        Console.WriteLine("[Game] Only the host takes the players there");
        return false;
    }

    // -- The game's levels and scenes -----------------------------------

    void LoadLevels(string file)
    {
        Level Make(string name, string narrative, Color fog) => new()
        {
            name = name, NarrativeName = narrative, FogColor = fog,
            NarrativeNameLocalized = new LocalizedName { name = name + " Name", text = narrative },
        };
        foreach (var line in File.ReadAllLines(file).Where(l => l.Trim().Length > 0 && !l.StartsWith("#")))
        {
            var f = line.Split('|').Select(s => s.Trim()).ToArray();
            ColorUtility.TryParseHtmlString("#" + f[2], out var fog);
            var level = Make(f[0], f[1], fog);
            if (f.Length > 3 && f[3] == "art")
            {
                var tex = new Texture2D(640, 360) { name = "Loading Placeholder" };
                level.LoadingGraphic01 = new LoadingGraphic { Prefab = Sprite.Create(tex, new Rect(0, 0, 640, 360), new Vector2(0.5f, 0.5f)) };
            }
            _run.levels.Add(level);
        }
        _run.levelMainMenu = Make("Level - Main Menu", "", Color.gray);
        _run.levelLobbyMenu = Make("Level - Lobby Menu", "", Color.gray);
        _run.levelLobby = Make("Level - Lobby", "Truck", Color.gray);
        _run.levelShop = Make("Level - Shop", "Shop", Color.gray);
        _run.levelArena = Make("Level - Arena", "Arena", Color.gray);
    }

    /// <summary>As BepInEx's chainloader: every class with BepInPlugin goes on the manager object, and Awake runs.</summary>
    void LoadPlugins(string folder)
    {
        var manager = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(manager);
        // Only .dll files directly in the folder are scanned, and every type with BepInPlugin is
        // added in the order found. BepInEx's chainloader also searches subfolders and orders
        // plugins after their declared dependencies. It skips duplicate GUIDs and plugins with
        // missing dependencies, and it logs a failing plugin and goes on, where an exception here
        // stops all loading.
        foreach (var file in Directory.Exists(folder) ? Directory.GetFiles(folder, "*.dll") : [])
        foreach (var type in Assembly.LoadFrom(file).GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() != null))
        {
            var info = type.GetCustomAttribute<BepInPlugin>()!;
            _log.LogInfo($"Loading [{info.Name} {info.Version}]");
            manager.AddComponent(type);
        }
    }

    void BuildScene(Level level)
    {
        var director = GameDirector.instance;
        var generator = LevelGenerator.Instance;
        director.currentState = GameDirector.gameState.Load;
        if (level == _run.levelLobbyMenu)
        {
            var go = new GameObject("Menu Page Lobby", typeof(RectTransform));
            var page = go.AddComponent<MenuPage>();
            page.menuPageIndex = MenuPageIndex.Lobby;
            _lobbyPage = go.AddComponent<MenuPageLobby>();
            var start = new GameObject("Button Start", typeof(RectTransform));
            start.transform.SetParent(go.transform, false);
            start.transform.localPosition = new Vector2(-300f, -250f);
            start.AddComponent<MenuButton>().onClick = _lobbyPage.ButtonStart;
            MenuButton.NewLabel("Label", start.transform, "START GAME");
            MenuManager.instance.PageOpen(page);
            director.currentState = GameDirector.gameState.Main;
            return;
        }
        if (level == _run.levelMainMenu) return;
        // A played level, the shop, the arena or the truck: generated, with the game's HUD.
        var hud = new GameObject("HUD Canvas", typeof(RectTransform));
        hud.AddComponent<HUDCanvas>();
        MenuButton.NewLabel("Energy", hud.transform, "100");
        if (level == _run.levelLobby) _truckScreen = new GameObject("Truck Screen").AddComponent<TruckScreenText>();
        generator.Level = level;
        generator.Generated = true;
        director.currentState = GameDirector.gameState.Main;
    }

    // -- Frames and commands --------------------------------------------

    /// <summary>One frame, its time the real time since the last.</summary>
    public void Frame()
    {
        var now = _clock.Elapsed.TotalSeconds;
        PhotonNetwork.DispatchIncomingCommands();
        SyncAvatars();
        FollowMaster();
        Engine.Loop.Step((float)(now - _lastFrame));
        _lastFrame = now;
    }

    /// <summary>Frames run on; each command is taken between two of them. Ends on quit or the end of the input,
    /// and then leaves the room.</summary>
    public void Run(TextReader input)
    {
        var lines = new BlockingCollection<string?>();
        new Thread(() =>
        {
            for (string? line; (line = input.ReadLine()) != null;) lines.Add(line);
            lines.Add(null);
        }) { IsBackground = true }.Start();
        while (true)
        {
            if (lines.TryTake(out var line, 15))
            {
                if (line == null || !Execute(line))
                {
                    PhotonNetwork.Disconnect();
                    return;
                }
            }
            Frame();
        }
    }

    /// <summary>False on quit.</summary>
    public bool Execute(string line)
    {
        line = line.Trim();
        if (line.Length == 0 || line.StartsWith("#")) return true;
        var space = line.IndexOf(' ');
        var verb = (space < 0 ? line : line[..space]).ToLowerInvariant();
        var arg = space < 0 ? "" : line[(space + 1)..].Trim();
        Console.WriteLine($"> {line}");
        switch (verb)
        {
            case "quit": return false;
            case "lobby" or "start" or "truck" or "depart" or "mainmenu" when !Hosting():
                break;
            case "lobby":
                _run.ResetProgress();
                _run.ChangeLevel(_run.levelLobbyMenu);
                break;
            case "start":
                if (_lobbyPage) _lobbyPage!.ButtonStart();
                else Console.WriteLine("[Game] Not in the lobby menu");
                break;
            case "truck":
                _run.ChangeLevel(_run.levelLobby);
                break;
            case "depart":
                if (!_truckScreen) { Console.WriteLine("[Game] Not in the truck"); break; }
                _truckScreen!.ChatMessageLobby();
                _truckScreen.GotoNextLevel();
                break;
            case "mainmenu":
                _run.ChangeLevel(_run.levelMainMenu);
                break;
            case "click":
            case "shift-click":
                Click(arg, verb == "shift-click");
                break;
            case "key":
                if (!Enum.TryParse<Key>(arg, true, out var key)) { Console.WriteLine($"[Game] No key {arg}"); break; }
                Keyboard.current![key].Press();
                Frame();
                Keyboard.current[key].Release();
                break;
            case "hover":
                Hover(arg);
                break;
            case "scroll":
                Engine.Pointer.ScrollY = arg == "up" ? 1f : -1f;
                Engine.Pointer.ScrollFrame = Time.frameCount + 1;
                break;
            case "set":
                Set(arg);
                break;
            case "wait":
                var until = _clock.Elapsed.TotalSeconds + double.Parse(arg, CultureInfo.InvariantCulture);
                while (_clock.Elapsed.TotalSeconds < until)
                {
                    Thread.Sleep(15);
                    Frame();
                }
                break;
            case "screen":
                Screen();
                break;
            default:
                Console.WriteLine($"[Game] Unknown command {verb}");
                break;
        }
        return true;
    }

    static string Plain(string text) => Regex.Replace(text, "<[^>]*>", "");

    /// <summary>The buttons on the page in front whose label starts with the text, in tree order.</summary>
    static MenuButton? FindButton(string text)
    {
        var page = MenuManager.instance.currentMenuPage;
        var button = page
            ? Object.FindObjectsOfType<MenuButton>(false).Where(b => b.transform.IsChildOf(page!.transform))
                .FirstOrDefault(b => b.GetComponentInChildren<TextMeshProUGUI>() is { } label && Plain(label.text).StartsWith(text, StringComparison.OrdinalIgnoreCase))
            : null;
        if (!button) Console.WriteLine($"[Game] No button \"{text}\" on the page in front");
        return button;
    }

    static void Click(string text, bool shift)
    {
        if (FindButton(text) is not { } button) return;
        if (shift) Keyboard.current![Key.LeftShift].Press();
        button.onClick?.Invoke();
        Keyboard.current![Key.LeftShift].Release();
    }

    /// <summary>The pointer steps onto the button's hover zone, which reaches a little past its rect.</summary>
    static void Hover(string text)
    {
        if (FindButton(text) is not { } button) return;
        foreach (var b in Object.FindObjectsOfType<MenuButton>(true)) b.hovering = false;
        button.hovering = true;
        var (min, _) = Engine.Pointer.Bounds((RectTransform)button.transform);
        Engine.Pointer.Position = min - new Vector2(4f, 4f);
    }

    /// <summary>As a config editor: the entry takes the text as the config file would, and SettingChanged fires.</summary>
    static void Set(string arg)
    {
        var parts = arg.Split(' ', 2);
        var name = parts[0].Split('.');
        var entry = BaseUnityPlugin.Configs.SelectMany(c => c.Entries)
            .FirstOrDefault(e => name.Length == 2 && e.Section.Equals(name[0], StringComparison.OrdinalIgnoreCase) && e.Key.Equals(name[1], StringComparison.OrdinalIgnoreCase));
        if (entry == null) { Console.WriteLine($"[Game] No setting {parts[0]}"); return; }
        entry.SetSerializedValue(parts.Length > 1 ? parts[1] : "");
        Console.WriteLine($"[Config] {entry.Section}.{entry.Key} = {entry.BoxedValue}");
    }

    // -- What the player sees -------------------------------------------

    void Screen()
    {
        var page = MenuManager.instance.currentMenuPage;
        Console.WriteLine(page ? $"[Screen] Menu page: {page!.name}" : "[Screen] No menu page");
        if (page) Print(page!.transform, 0);
        foreach (var canvas in Object.FindObjectsOfType<Canvas>(false).Where(c => c.enabled))
        {
            Console.WriteLine($"[Screen] Overlay: {canvas.name}");
            Print(canvas.transform, 0);
        }
    }

    /// <summary>A button, or a row holding one, is one line; any other label is a line of its own.</summary>
    static void Print(Transform node, int depth)
    {
        if (!node.gameObject.activeSelf || node.GetComponent<CanvasGroup>() is { } group && group.alpha < 0.01f) return;
        var button = node.GetComponent<MenuButton>();
        if (depth > 0 && !button)
            button = Enumerable.Range(0, node.childCount).Select(i => node.GetChild(i).GetComponent<MenuButton>()).FirstOrDefault(b => b && b.gameObject.activeSelf);
        if (button)
        {
            var texts = Labels(node).Select(Plain).Where(t => t.Length > 0);
            Console.WriteLine($"  {string.Join("  ", texts)}{Mark(button!.colorNormal)}");
            return;
        }
        if (node.GetComponent<TextMeshProUGUI>() is { } label && label.enabled && Plain(label.text).Length > 0)
            Console.WriteLine($"  {Plain(label.text)}");
        for (var i = 0; i < node.childCount; i++) Print(node.GetChild(i), depth + 1);
    }

    static IEnumerable<string> Labels(Transform node)
    {
        if (!node.gameObject.activeSelf) yield break;
        if (node.GetComponent<TextMeshProUGUI>() is { } label) yield return label.text;
        for (var i = 0; i < node.childCount; i++)
            foreach (var text in Labels(node.GetChild(i))) yield return text;
    }

    static string Mark(Color c)
    {
        if (c == MenuButton.Normal) return "";
        if (c.a < 1f) return "   [dimmed]";
        Color.RGBToHSV(c, out var h, out var s, out _);
        return h is > 0.08f and < 0.14f && s > 0.5f ? "   [amber]" : $"   [#{ColorUtility.ToHtmlStringRGB(c)}]";
    }
}
