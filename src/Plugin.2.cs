/*
 * Registers the plugin's settings with BepInEx and subscribes VoteSession to changes in three of
 * them. It then adds the lobby board to MenuLib's lobby menu, applies the Harmony patches and
 * creates a persistent hidden object that carries VoteUi. Patches sends four game methods into
 * VoteSession: level choice, lobby start, truck chat and truck departure. In each prefix,
 * returning false skips the game's own method.
 */
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using MenuLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MapVote;

[BepInPlugin(Guid, Name, Version)]
[BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("nickklmao.menulib", BepInDependency.DependencyFlags.HardDependency)]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "IxviBex.MapVotePlusPlus";
    public const string Name = "MapVote++";
    public const string Version = "1.1.0";

    internal static ManualLogSource Log = null!;
    internal static ConfigEntry<Key> ToggleKey = null!;
    internal static ConfigEntry<int> VoteSeconds = null!;
    internal static ConfigEntry<bool> VoteInLobbyMenu = null!;
    internal static ConfigEntry<bool> VoteInTruck = null!;
    internal static ConfigEntry<string> MapsPerVote = null!;

    /// <summary>
    /// "All" fails to parse and becomes 0, while "7" gives 7. VoteLogic.Shortlist treats a limit of
    /// zero or less as offering every map.
    /// </summary>
    internal static int MapLimit => int.TryParse(MapsPerVote.Value, out int n) ? n : 0;

    void Awake()
    {
        Log = Logger;
        ToggleKey = Config.Bind("Controls", "ToggleKey", Key.M,
            "Opens and closes the map vote in the truck. In the lobby it's always on screen.");
        VoteSeconds = Config.Bind("Voting", "VoteSeconds", 25, new ConfigDescription(
            "Truck only: how many seconds the vote stays open after the first vote. It ends early once " +
            "everyone has voted. The lobby vote stays open until the host presses Start Game. The host's value is used.",
            new AcceptableValueRange<int>(5, 120)));
        VoteInLobbyMenu = Config.Bind("Voting", "VoteInLobbyMenu", true,
            "Show the vote in the pre-game lobby menu.");
        VoteInTruck = Config.Bind("Voting", "VoteInTruck", true,
            "Show the vote in the truck between levels.");
        // Range(2, 19) yields 2 through 20, so the accepted values are "All", "2" … "20".
        string[] limits = new[] { "All" }.Concat(Enumerable.Range(2, 19).Select(n => n.ToString())).ToArray();
        MapsPerVote = Config.Bind("Voting", "MapsPerVote", "All", new ConfigDescription(
            "How many maps each vote offers. Every time a vote opens, this many are drawn at random, never " +
            "including the map you just played, and Random only lands on one of them. All offers every map. " +
            "The host's value is used, and changing it mid-vote draws the list again.",
            new AcceptableValueList<string>(limits)));

        // These handlers run whenever the stored value changes while the game is running, so an
        // open vote can react without waiting for the next one.
        MapsPerVote.SettingChanged += (_, _) => VoteSession.Redraw();
        VoteInLobbyMenu.SettingChanged += (_, _) => VoteSession.CloseIfSwitchedOff();
        VoteInTruck.SettingChanged += (_, _) => VoteSession.CloseIfSwitchedOff();
        VoteSession.RegisterEvents();

        MenuAPI.AddElementToLobbyMenu(NativeBoard.BuildLobby);
        new Harmony(Guid).PatchAll(typeof(Patches));

        // HideAndDontSave keeps the object out of the hierarchy and out of saved scenes, and
        // DontDestroyOnLoad keeps it, and so VoteUi, alive across level loads.
        var host = new GameObject("MapVotePlusPlus") { hideFlags = HideFlags.HideAndDontSave };
        DontDestroyOnLoad(host);
        host.AddComponent<VoteUi>();
        Log.LogInfo($"{Name} {Version} loaded");
    }
}

internal static class Patches
{
    [HarmonyPatch(typeof(RunManager), "SetRunLevel")]
    [HarmonyPrefix]
    static bool SetRunLevel(RunManager __instance)
    {
        // Only the host or a singleplayer game replaces the level choice, and every other client
        // runs the game's method unchanged.
        if (!SemiFunc.IsMasterClientOrSingleplayer())
            return true;
        // A null winner lets the game pick its level as usual.
        Level? chosen = VoteSession.ConsumeWinner(__instance);
        if (chosen == null)
            return true;
        // Both the current and the previous run level are set to the winner before false skips the
        // original SetRunLevel.
        __instance.levelCurrent = chosen;
        __instance.previousRunLevel = chosen;
        return false;
    }

    [HarmonyPatch(typeof(MenuPageLobby), "ButtonStart")]
    [HarmonyPrefix]
    static bool LobbyStart(MenuPageLobby __instance) => VoteSession.OnLobbyStart(__instance);

    [HarmonyPatch(typeof(TruckScreenText), "ChatMessageLobby")]
    [HarmonyPostfix]
    static void TruckSent() => VoteSession.OnTruckSent();

    [HarmonyPatch(typeof(TruckScreenText), "GotoNextLevel")]
    [HarmonyPrefix]
    static bool TruckDepart(TruckScreenText __instance) => VoteSession.OnTruckDepart(__instance);
}
