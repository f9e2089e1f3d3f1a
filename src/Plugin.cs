/*
 * Loads the mod and wires it into the game. Awake binds each setting and sends later changes of
 * the vote settings to VoteSession, adds the lobby menu element, patches the game and starts a
 * hidden persistent object that runs VoteUi and Stats. The Harmony patches pass run-level, reset,
 * lobby-start and truck events to VoteSession. On the master client or in singleplayer, the
 * SetRunLevel prefix can swap the game's level choice for the vote winner.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using MenuLib;
using UnityEngine.InputSystem;

namespace MapVote;

[BepInPlugin(Guid, Name, Version)]
[BepInDependency("REPOLib")]
[BepInDependency("nickklmao.menulib")]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "IxviBex.MapVotePlusPlus";
    public const string Name = "MapVote++";
    public const string Version = "1.3.0";

    /// <summary>
    /// Set by Awake before anything else reads it, so the null! placeholders must not be read
    /// before the plugin has loaded.
    /// </summary>
    internal static ManualLogSource Log = null!;
    internal static ConfigEntry<Key> ToggleKey = null!;
    internal static ConfigEntry<bool> VoteInLobbyMenu = null!;
    internal static ConfigEntry<bool> VoteInTruck = null!;
    internal static ConfigEntry<bool> ShowVoteOnArrival = null!;
    internal static ConfigEntry<string> MapsPerVote = null!;
    internal static ConfigEntry<VoteMode> Mode = null!;
    internal static ConfigEntry<int> RecentMapsToSkip = null!;
    internal static ConfigEntry<string> ExcludedMaps = null!;
    internal const int MaxRecentMaps = 10;
    internal static ConfigEntry<bool> ShareAnonymousStats = null!;

    /// <summary>
    /// "All" doesn't parse as a number and gives 0. Every other option parses to its count, so "7"
    /// gives 7.
    /// </summary>
    internal static int MapLimit => int.TryParse(MapsPerVote.Value, out var n) ? n : 0;

    private void Awake()
    {
        Log = Logger;
        ToggleKey = Config.Bind("Controls", "ToggleKey", Key.M,
            "Opens and closes the map vote in the truck. In the lobby it's always on screen.");
        VoteInLobbyMenu = Config.Bind("Voting", "VoteInLobbyMenu", true,
            "Show the vote in the pre-game lobby menu.");
        VoteInTruck = Config.Bind("Voting", "VoteInTruck", true,
            "Show the vote in the truck between levels. It has no timer: it rolls when someone sends the truck off.");
        ShowVoteOnArrival = Config.Bind("Voting", "ShowVoteOnArrival", true,
            "Open the truck vote by itself when you arrive in the truck, so you pick a map or skip before you get going. " +
            "Off: open it with the toggle key. Your own setting, not the host's.");
        // Enumerable.Range(2, 19) yields 2 through 20, so the choices are All, 2, 3, …, 20. A
        // single-map vote is never offered.
        var options = new[] { "All" }.Concat(Enumerable.Range(2, 19).Select(n => n.ToString())).ToArray();
        MapsPerVote = Config.Bind("Voting", "MapsPerVote", "All", new ConfigDescription(
            "How many maps each vote offers. Every time a vote opens, this many are drawn at random, " +
            "skipping the recent maps (see RecentMapsToSkip), and Random only lands on one of them. " +
            "All offers every map. The host's value is used, and changing it mid-vote draws the list again.",
            new AcceptableValueList<string>(options)));
        Mode = Config.Bind("Voting", "VoteMode", VoteMode.Lottery,
            "How the votes pick the next map. Lottery: each vote is a ticket in a draw, so 3 votes to 1 is a 75% chance. " +
            "Majority: the map with the most votes wins, and a tie is drawn at random between the tied maps. " +
            "A vote for Random counts as a choice of its own: if it wins, the map is random. The host's value is used.");
        // AcceptableValueRange keeps the value between 0 and MaxRecentMaps (10).
        RecentMapsToSkip = Config.Bind("Voting", "RecentMapsToSkip", 1, new ConfigDescription(
            "How many of the maps played most recently this run are kept out of random draws: Random, " +
            "the pick when nobody votes, and the maps MapsPerVote draws. 1 skips the map you just played, " +
            "as in vanilla. 0 lets it come straight back. If too few other maps are left, the ones played " +
            "longest ago come back first. A vote for a recent map still counts. It applies with voting off " +
            "too. The host's value is used, and changing it mid-vote draws the list again.",
            new AcceptableValueRange<int>(0, MaxRecentMaps)));
        ExcludedMaps = Config.Bind("Voting", "ExcludedMaps", "", 
            "Maps that never come up: they aren't in the vote and are never drawn at random, even with voting off. " +
            "A comma-separated list, naming each map as the vote list shows it (Headman Manor) or by its level " +
            "name (Level - Manor), in any case. If it names every map, it's ignored. The log says which maps it " +
            "leaves out, and lists every map's names if one doesn't match. The host's value is used, and changing " +
            "it mid-vote draws the list again.");
        ShareAnonymousStats = Config.Bind("Privacy", "ShareAnonymousStats", true,
            "When you host, send anonymous counts to the public MapVote++ stats page: how many players, " +
            "which map each vote picked and how, and your vote settings. Nothing that identifies you, your " +
            "game or your players is sent or kept: no IDs, names, lobby codes or IP addresses. " +
            "Each ping is written to the log at debug level. Off: nothing is sent.");

        // The list-shaping settings redraw the offered maps. Mode only changes how ballots are
        // counted, so it goes through RulesChanged instead.
        MapsPerVote.SettingChanged += (_, _) => VoteSession.Redraw();
        Mode.SettingChanged += (_, _) => VoteSession.RulesChanged();
        RecentMapsToSkip.SettingChanged += (_, _) => VoteSession.Redraw();
        ExcludedMaps.SettingChanged += (_, _) => VoteSession.Redraw();
        // Switching off either voting surface closes a vote that is already open there.
        VoteInLobbyMenu.SettingChanged += (_, _) => VoteSession.CloseIfSwitchedOff();
        VoteInTruck.SettingChanged += (_, _) => VoteSession.CloseIfSwitchedOff();

        VoteSession.RegisterEvents();

        // MenuLib calls BuildLobby when it builds the lobby menu page.
        MenuAPI.AddElementToLobbyMenu(NativeBoard.BuildLobby);

        // Only the methods in Patches are applied, under this plugin's Guid as the Harmony id.
        new Harmony(Guid).PatchAll(typeof(Patches));

        var host = new UnityEngine.GameObject("MapVotePlusPlus");
        // HideAndDontSave keeps the object out of the hierarchy and out of saved scenes.
        // DontDestroyOnLoad keeps it alive through level loads, so VoteUi and Stats persist for
        // the whole session.
        host.hideFlags = UnityEngine.HideFlags.HideAndDontSave;
        UnityEngine.Object.DontDestroyOnLoad(host);
        host.AddComponent<VoteUi>();
        // Stats records itself as the instance in its Awake. Until this component exists, its Send
        // drops every ping.
        host.AddComponent<Stats>();

        Log.LogInfo($"{Name} {Version} loaded");

    }
}

/// <summary>Everything else the mod does to the game lives here, not scattered across the plugin class.</summary>
internal static class Patches
{
    /// <summary>The one patch that changes the rules. Everything around the vote is in the others.</summary>
    [HarmonyPatch(typeof(RunManager), "SetRunLevel")]
    [HarmonyPrefix]
    static bool SetRunLevel(RunManager __instance)
    {
        // Clients and non-host players always run the game's own SetRunLevel, so the host alone
        // decides the level.
        if (!SemiFunc.IsMasterClientOrSingleplayer())
            return true;
        // A null result means no vote decides this level, and the game picks the level as usual.
        var winner = VoteSession.ConsumeWinner(__instance);
        if (winner == null)
            return true;
        __instance.levelCurrent = winner;
        // previousRunLevel is set to the winner too, matching the game's record of the level just
        // chosen.
        __instance.previousRunLevel = winner;
        // Returning false skips the original SetRunLevel. Harmony still runs the postfix below, so
        // OnRunLevel sees the winner as well.
        return false;
    }

    [HarmonyPatch(typeof(RunManager), "SetRunLevel")]
    [HarmonyPostfix]
    static void RunLevelSet(RunManager __instance)
    {
        // Runs after every SetRunLevel, whether the game or the vote chose the level, and only on
        // the host or in singleplayer.
        if (SemiFunc.IsMasterClientOrSingleplayer())
            VoteSession.OnRunLevel(__instance.levelCurrent);
    }

    /// <summary>
    /// A reset run starts with no recently played maps to skip.
    /// </summary>
    [HarmonyPatch(typeof(RunManager), "ResetProgress")]
    [HarmonyPostfix]
    static void RunReset() => VoteSession.ForgetPlayed();

    /// <summary>
    /// The original start handler runs only if OnLobbyStart returns true.
    /// </summary>
    [HarmonyPatch(typeof(MenuPageLobby), "ButtonStart")]
    [HarmonyPrefix]
    static bool LobbyStart(MenuPageLobby __instance) => VoteSession.OnLobbyStart(__instance);

    /// <summary>
    /// Runs after the truck's lobby chat message is handled.
    /// </summary>
    [HarmonyPatch(typeof(TruckScreenText), "ChatMessageLobby")]
    [HarmonyPostfix]
    static void TruckSent() => VoteSession.OnTruckSent();

    /// <summary>
    /// The game's GotoNextLevel runs only if OnTruckDepart returns true.
    /// </summary>
    [HarmonyPatch(typeof(TruckScreenText), "GotoNextLevel")]
    [HarmonyPrefix]
    static bool TruckDepart(TruckScreenText __instance) => VoteSession.OnTruckDepart(__instance);
}
