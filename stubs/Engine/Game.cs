// Stand-in for the game's own classes, in the global namespace as the game has them: the run and its
// levels, the menus, the truck and the players. The methods the plugin patches are real and never inlined.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using TMPro;
using UnityEngine;

public sealed class LocalizedName : ScriptableObject
{
    public string text = "";
    public string GetLocalizedString() => text;
}

public sealed class LoadingGraphic
{
    public Sprite? Prefab;
    public bool IsValid() => Prefab;
}

public sealed class Level : ScriptableObject
{
    public string NarrativeName = "";
    public LocalizedName? NarrativeNameLocalized;
    public LoadingGraphic? LoadingGraphic01, LoadingGraphic02, LoadingGraphic03;
    public Color FogColor = Color.gray;
}

public sealed class RunManager : MonoBehaviour
{
    public static RunManager instance = null!;
    public List<Level> levels = new();
    public Level? levelCurrent, previousRunLevel;
    public Level levelMainMenu = null!, levelLobbyMenu = null!, levelLobby = null!, levelShop = null!, levelArena = null!;
    public int levelsCompleted;
    readonly System.Random _rng = new();

    /// <summary>The game's scene for a level is built by whoever listens here.</summary>
    public event Action<Level>? LevelLoaded;

    void Awake() => instance = this;

    /// <summary>The game's own pick: a random level of the run other than the previous one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetRunLevel()
    {
        var pool = levels.Where(l => l && l != previousRunLevel).ToList();
        if (pool.Count == 0) pool = levels.Where(l => l).ToList();
        levelCurrent = pool[_rng.Next(pool.Count)];
        previousRunLevel = levelCurrent;
    }

    /// <summary>A new run: nothing completed and no previous level.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetProgress()
    {
        levelsCompleted = 0;
        previousRunLevel = null;
    }

    /// <summary>Unloads the scene and loads the level's.</summary>
    public void ChangeLevel(Level level)
    {
        Console.WriteLine($"[Game] Loading level {level.name}");
        Engine.Loop.UnloadScene();
        if (LevelGenerator.Instance) LevelGenerator.Instance.Generated = false;
        levelCurrent = level;
        LevelLoaded?.Invoke(level);
    }
}

public sealed class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance = null!;
    public bool Generated;
    public Level? Level;
    void Awake() => Instance = this;
}

public sealed class GameDirector : MonoBehaviour
{
    public enum gameState { Load, Start, Main, Outro, End, Truck }
    public static GameDirector instance = null!;
    public gameState currentState;
    public float disableEscMenuTimer;
    void Awake() => instance = this;
    void Update() => disableEscMenuTimer = Mathf.Max(0f, disableEscMenuTimer - Time.unscaledDeltaTime);
}

public sealed class ChatManager : MonoBehaviour
{
    public static ChatManager instance = null!;
    public bool chatActive;
    void Awake() => instance = this;
}

public sealed class HUDCanvas : MonoBehaviour { }

public sealed class PlayerAvatar : MonoBehaviour
{
    public PhotonView photonView = null!;
    public string playerName = "";
    public bool isLocal;
}

public enum MenuPageIndex { Main, Lobby, Escape, Settings, Popup }

public sealed class MenuPage : MonoBehaviour
{
    public enum PageState { Opening, Active, Closing, Closed }
    public MenuPageIndex menuPageIndex;
    public PageState currentPageState = PageState.Closed;
}

public sealed class MenuButton : MonoBehaviour
{
    /// <summary>The colour of a button at rest on the game's menus.</summary>
    public static readonly Color Normal = new(0.85f, 0.85f, 0.85f);
    public Color colorNormal = Normal;
    public bool hovering;
    public Action? onClick;

    /// <summary>A label in the game's menu font.</summary>
    public static TextMeshProUGUI NewLabel(string name, Transform parent, string text)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var label = go.AddComponent<TextMeshProUGUI>();
        label.font = MenuManager.MenuFont;
        label.fontSize = 20f;
        label.text = text;
        return label;
    }
}

public sealed class MenuPageLobby : MonoBehaviour
{
    public bool joiningPlayer;

    /// <summary>The host's Start Game: the run's first level is picked and loaded. Only the host starts.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ButtonStart()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        var run = RunManager.instance;
        run.SetRunLevel();
        run.ChangeLevel(run.levelCurrent!);
    }
}

public sealed class TruckScreenText : MonoBehaviour
{
    /// <summary>A message on the truck's screen, as the host sends the truck off.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChatMessageLobby() => Console.WriteLine("[Game] Truck screen: departing");

    /// <summary>The host takes everyone to the next level.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GotoNextLevel()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        var run = RunManager.instance;
        run.levelsCompleted++;
        run.SetRunLevel();
        run.ChangeLevel(run.levelCurrent!);
    }
}

/// <summary>The game's menus: the page in front and the sounds they play.</summary>
public sealed class MenuManager : MonoBehaviour
{
    public enum MenuClickEffectType { Action, Confirm, Deny, Dud, Tick }
    public static MenuManager instance = null!;
    public static readonly TMP_FontAsset MenuFont = new() { name = "Menu Font" };
    readonly List<MenuPage> _open = new();

    public MenuPage? currentMenuPage => _open.LastOrDefault(p => p);

    void Awake() => instance = this;

    public void PageOpen(MenuPage page, bool addedOnTop = false)
    {
        _open.RemoveAll(p => !p);
        if (!addedOnTop) _open.Clear();
        _open.Add(page);
        page.currentPageState = MenuPage.PageState.Active;
        if (page.GetComponent<MenuPageLobby>() is { } lobby && !_built.Contains(lobby))
        {
            _built.Add(lobby);
            MenuLib.MenuAPI.LobbyBuilt(lobby);
        }
    }
    readonly HashSet<MenuPageLobby> _built = new();

    public void PageClose(MenuPage page)
    {
        _open.Remove(page);
        page.currentPageState = MenuPage.PageState.Closed;
    }

    public void MenuEffectClick(MenuClickEffectType type, MenuPage? page = null, float pitch = -1f, float volume = -1f, bool soundOnly = false) =>
        Console.WriteLine($"[Sound] {type} click" + (pitch >= 0f ? $" pitch {pitch:0.00}" : ""));

    public void MenuEffectPopUpOpen() => Console.WriteLine("[Sound] popup open");
}

public static class SemiFunc
{
    public static bool IsMultiplayer() => PhotonNetwork.InRoom;
    public static bool IsMasterClientOrSingleplayer() => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;

    static bool RunIs(Func<RunManager, Level?> level) => RunManager.instance && RunManager.instance.levelCurrent && RunManager.instance.levelCurrent == level(RunManager.instance);
    public static bool RunIsLobbyMenu() => RunIs(r => r.levelLobbyMenu);
    public static bool RunIsLobby() => RunIs(r => r.levelLobby);
    public static bool RunIsShop() => RunIs(r => r.levelShop);
    public static bool RunIsArena() => RunIs(r => r.levelArena);
    public static bool RunIsLevel() => RunManager.instance && RunManager.instance.levels.Contains(RunManager.instance.levelCurrent!);

    public static List<PlayerAvatar> PlayerGetAll() => UnityEngine.Object.FindObjectsOfType<PlayerAvatar>(false).ToList();
    public static PlayerAvatar PlayerAvatarLocal() => PlayerGetAll().FirstOrDefault(p => p.isLocal)!;
    public static string PlayerGetName(PlayerAvatar player) => player.playerName;

    /// <summary>False while a text field has the keyboard.</summary>
    public static bool NoTextInputsActive() => !Engine.Pointer.Typing;

    /// <summary>The wheel's turn this frame: positive is up.</summary>
    public static float InputScrollY() => Engine.Pointer.ScrollFrame == Time.frameCount ? Engine.Pointer.ScrollY : 0f;

    /// <summary>True when the page is in front and the pointer lies inside the rect, placed by its pivot and size.</summary>
    public static bool UIMouseHover(MenuPage parentPage, RectTransform rectTransform, string menuID = "", float xPadding = 0f, float yPadding = 0f)
    {
        if (!MenuManager.instance || MenuManager.instance.currentMenuPage != parentPage || !rectTransform.gameObject.activeInHierarchy) return false;
        var (min, max) = Engine.Pointer.Bounds(rectTransform);
        var p = Engine.Pointer.Position;
        return p.x >= min.x - xPadding && p.x <= max.x + xPadding && p.y >= min.y - yPadding && p.y <= max.y + yPadding;
    }
}

namespace Engine
{
    /// <summary>The mouse and the keyboard focus, as the host program sets them.</summary>
    public static class Pointer
    {
        public static Vector2 Position;
        public static float ScrollY;
        public static int ScrollFrame = -1;
        public static bool Typing;

        /// <summary>A rect's corners in its root's space: positions add up the tree; scale is left out.</summary>
        public static (Vector2 min, Vector2 max) Bounds(RectTransform rect)
        {
            Vector2 at = Vector2.zero;
            for (Transform? t = rect; t is not null; t = t.parent) at += (Vector2)t.localPosition;
            var min = at - Vector2.Scale(rect.sizeDelta, rect.pivot);
            return (min, min + rect.sizeDelta);
        }
    }
}
