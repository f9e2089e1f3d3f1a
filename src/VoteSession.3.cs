using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;

namespace MapVote;

/// <summary>The shared vote. The host holds every player's choice and sends snapshots over Photon, so everyone sees the same lists.</summary>
internal static class VoteSession
{
    public const float RevealSeconds = 4.6f;

    /// <summary>All voted in the truck: hurry out instead of standing with the clock still running.</summary>
    private const float AllVotedSeconds = 3f;

    /// <summary>Each player's standing choice, random among them. Host owned.</summary>
    public static readonly Dictionary<int, string> Votes = [];
    /// <summary>
    /// -1 means no clock is running.
    /// </summary>
    private static float _deadline = -1f;

    /// <summary>The maps this vote is decided among. The host's; adopted on every other machine.</summary>
    private static List<string> _candidates = [];
    private static readonly System.Random Rng = new();

    private static VoteContext _lastContext;
    private static bool _lastIsHost;

    /// <summary>Runs once the reveal is over.</summary>
    private static Action _afterReveal;

    private static NetworkedEvent _cast;
    private static NetworkedEvent _state;
    private static NetworkedEvent _syncRequest;

    public static Phase Phase { get; private set; } = Phase.Closed;
    /// <summary>The map the last vote settled on, by its level name.</summary>
    public static string Winner { get; private set; }

    /// <summary>Bumped on every change, so the poster knows when to repaint.</summary>
    public static int Revision { get; private set; }

    /// <summary>Seconds the reveal or vote still has to run, or -1 when no clock is running.</summary>
    public static float SecondsLeft => _deadline < 0 ? -1 : Mathf.Max(0f, _deadline - Time.unscaledTime);

    public static bool IsHost => SemiFunc.IsMasterClientOrSingleplayer();
    /// <summary>
    /// Singleplayer always uses actor 1.
    /// </summary>
    public static int LocalActor => SemiFunc.IsMultiplayer() ? PhotonNetwork.LocalPlayer.ActorNumber : 1;
    public static int PlayerCount => SemiFunc.IsMultiplayer() ? PhotonNetwork.CurrentRoom?.PlayerCount ?? 1 : 1;

    public static string MyVote => Votes.TryGetValue(LocalActor, out var v) ? v : null;

    /// <summary>
    /// Null level entries are filtered out.
    /// </summary>
    public static List<Level> Pool
        => REPOLib.Modules.Levels.AllLevels.Where(l => l).ToList();

    public static List<string> PoolNames
        => Pool.Select(l => l.name).ToList();

    /// <summary>The drawn shortlist, or the whole pool when none was drawn.</summary>
    public static List<string> Candidates => _candidates.Count > 0 ? _candidates : PoolNames;

    public static string PreviousLevel
        => RunManager.instance && RunManager.instance.previousRunLevel
            ? RunManager.instance.previousRunLevel.name : null;

    /// <summary>What we're standing in: the Lobby voting on the map to enter, the Truck on the map to leave.</summary>
    public static VoteContext Context
    {
        get
        {
            var rm = RunManager.instance;
            if (!rm || !rm.levelCurrent) return VoteContext.None;

            if (rm.levelCurrent == rm.levelLobbyMenu && Plugin.VoteInLobbyMenu.Value) return VoteContext.LobbyMenu;
            if (rm.levelCurrent == rm.levelLobby && Plugin.VoteInTruck.Value && InTruck(rm)) return VoteContext.Truck;

            return VoteContext.None;
        }
    }

    private static bool InTruck(RunManager rm)
    {
        var gen = LevelGenerator.Instance;
        var director = GameDirector.instance;
        return gen && gen.Generated && gen.Level == rm.levelLobby && director
            && (director.currentState == GameDirector.gameState.Main
                || director.currentState == GameDirector.gameState.Play);
    }

    public static void RegisterEvents()
    {
        _cast = new NetworkedEvent("MapVotePlusPlus.Cast", OnCast);
        _state = new NetworkedEvent("MapVotePlusPlus.State", OnState);
        _syncRequest = new NetworkedEvent("MapVotePlusPlus.SyncRequest", _ =>
        {
            // Only the host answers, so clients never overwrite each other.
            if (IsHost) Broadcast();
        });
    }

    /// <summary>
    /// Polled on every machine. On entering a voting context the host opens a round or
    /// re-sends it, the others ask the host for a snapshot; only the host runs the clock.
    /// </summary>
    public static void Tick()
    {
        var rm = RunManager.instance;
        if (rm && rm.levelCurrent && rm.levelCurrent == rm.levelMainMenu)
        {
            // Back at the main menu everything is dropped, so no stale winner or open round
            // carries into a new game.
            if (Phase != Phase.Closed || Winner != null) ResetLocal();
            _lastContext = VoteContext.None;
            return;
        }

        var ctx = Context;
        var host = IsHost;

        // A change of host also counts as entering. A newly promoted host opens a round or
        // re-sends the one it inherited.
        if (ctx != _lastContext || host != _lastIsHost)
        {
            _lastContext = ctx;
            _lastIsHost = host;
            if (ctx != VoteContext.None)
            {
                // Non-hosts only ask. The host answers with a full snapshot.
                if (!host) _syncRequest.RaiseEvent(null, NetworkingEvents.RaiseMasterClient, SendOptions.SendReliable);
                else if (Phase == Phase.Closed) Open();
                else Broadcast();
            }
        }

        // Only the host moves the phases on: Open becomes Revealing at the deadline, then
        // Revealing becomes Locked.
        if (!host || ctx == VoteContext.None || _deadline < 0f || Time.unscaledTime < _deadline) return;

        if (Phase == Phase.Open) BeginReveal();
        else if (Phase == Phase.Revealing) Lock();
    }

    // ------------- local actions, sent to the host -------------

    public static void Cast(string choice)
    {
        if (Phase != Phase.Open) return;
        // Press your own key again to take the vote back, leaving it the way it was.
        if (MyVote == choice) choice = "";
        if (choice == "") Votes.Remove(LocalActor);
        else Votes[LocalActor] = choice;
        Revision++;
        _cast.RaiseEvent(choice, NetworkingEvents.RaiseMasterClient, SendOptions.SendReliable);
    }

    /// <summary>Take the vote back.</summary>
    public static void ClearMyVote()
    {
        if (MyVote != null) Cast(MyVote);
    }

    private static void OnCast(EventData e)
    {
        if (!IsHost || Phase != Phase.Open) return;
        // A missing or non-string payload counts as a withdrawal.
        var choice = e.CustomData as string ?? "";
        if (choice == "") Votes.Remove(e.Sender);
        else if (choice == "__random__" || Candidates.Contains(choice)) Votes[e.Sender] = choice;
        else return;

        if (Context == VoteContext.Truck)
        {
            // In the truck the first ballot starts the clock, and a full count cuts it short.
            var now = Time.unscaledTime;
            // In the truck the clock starts only with the first ballot. Until then the round
            // waits.
            if (_deadline < 0f && Votes.Count > 0) _deadline = now + Plugin.VoteSeconds.Value;
            // This only ever shortens the clock. With 30 vote seconds and a first ballot at t=10,
            // the deadline is 40; if everyone has voted at t=15, it becomes 18.
            if (Votes.Count >= PlayerCount && _deadline > now + AllVotedSeconds) _deadline = now + AllVotedSeconds;
        }

        Broadcast();
    }

    private static void OnState(EventData e)
    {
        // A snapshot is object[] { phase, seconds left, actor ids, choices, winner, candidates },
        // in the order Broadcast builds it. The host skips its own echo, and shorter arrays are
        // ignored.
        if (IsHost || e.CustomData is not object[] d || d.Length < 5) return;
        Phase = (Phase)(int)d[0];
        var left = (float)d[1];
        // The deadline is rebuilt from seconds left because Time.unscaledTime differs per machine.
        // With 2.5 left at a local time of 100, the deadline becomes 102.5.
        _deadline = left < 0f ? -1f : Time.unscaledTime + left;
        Votes.Clear();
        var actors = (int[])d[2];
        var votes = (string[])d[3];
        for (var i = 0; i < actors.Length && i < votes.Length; i++) Votes[actors[i]] = votes[i];
        var w = (string)d[4];
        // Broadcast sends "" for no winner, so it is turned back into null here.
        Winner = w != null && w.Length > 0 ? w : null;
        // The candidate list is optional. When it is absent, the list stays empty and Candidates
        // falls back to the whole pool.
        _candidates = d.Length > 5 && d[5] is string[] c ? [.. c] : [];
        Revision++;
    }

    /// <summary>Send the host's snapshot to everyone else.</summary>
    private static void Broadcast()
    {
        if (SemiFunc.IsMultiplayer() && PhotonNetwork.CurrentRoom != null)
            // Ballots of players who have left are dropped.
            foreach (var actor in Votes.Keys.Where(actor => PhotonNetwork.CurrentRoom.GetPlayer(actor) == null).ToList())
                Votes.Remove(actor);
        Revision++;
        var data = new object[]
        {
            (int)Phase, SecondsLeft,
            Votes.Keys.ToArray(), Votes.Values.ToArray(),
            Winner ?? "", _candidates.ToArray(),
        };
        _state.RaiseEvent(data, NetworkingEvents.RaiseOthers, SendOptions.SendReliable);
    }

    // ------------- the host's clock -------------

    /// <summary>Open a new round. Host only.</summary>
    private static void Open()
    {
        Phase = Phase.Open;
        Votes.Clear();
        Winner = null;
        _deadline = -1f;
        Draw();
        Broadcast();
    }

    /// <summary>Deal this round's candidates from the pool.</summary>
    private static void Draw()
    {
        _candidates = VoteLogic.Shortlist(PoolNames, PreviousLevel, Plugin.MapLimit, Rng);
        if (Shortlisted)
            Plugin.Log.LogInfo($"Vote is on {_candidates.Count} map(s): {string.Join(", ", _candidates)}");
    }

    public static void Redraw()
    {
        if (!IsHost || Phase != Phase.Open) return;
        Draw();
        // Ballots for maps no longer on the list are dropped.
        foreach (var actor in Votes.Where(v => v.Value != "__random__" && !_candidates.Contains(v.Value)).Select(v => v.Key).ToList())
            Votes.Remove(actor);
        Broadcast();
    }

    /// <summary>Close a round that's no longer on anywhere. Host only.</summary>
    public static void CloseIfSwitchedOff()
    {
        if (!IsHost || Phase != Phase.Open || Context != VoteContext.None) return;
        Phase = Phase.Closed;
        Votes.Clear();
        Winner = null;
        _deadline = -1f;
        Broadcast();
    }

    /// <summary>
    /// This counts as a shortlist only when it holds strictly fewer maps than the pool.
    /// </summary>
    public static bool Shortlisted => _candidates.Count > 0 && _candidates.Count < PoolNames.Count;

    private static void BeginReveal()
    {
        Winner = VoteLogic.Resolve(Candidates, Votes.Values, PreviousLevel, Rng);
        Phase = Phase.Revealing;
        _deadline = Time.unscaledTime + RevealSeconds;
        Plugin.Log.LogInfo($"Vote closed with {Votes.Count} ballot(s); next map: {Winner}");
        Broadcast();
    }

    /// <summary>The reveal's last beat: the count holds, then the truck can go.</summary>
    private static void Lock()
    {
        // Locked is set before resuming, so a re-entered OnLobbyStart or OnTruckDepart passes
        // straight through HoldForReveal.
        Phase = Phase.Locked;
        _deadline = -1f;
        Broadcast();
        // The callback is cleared before it runs, so it fires at most once even if it re-enters.
        var then = _afterReveal;
        _afterReveal = null;
        then?.Invoke();
    }

    /// <summary>Drop back to no vote at all.</summary>
    private static void ResetLocal()
    {
        Phase = Phase.Closed;
        Votes.Clear();
        Winner = null;
        _deadline = -1f;
        _afterReveal = null;
        _candidates = [];
        Revision++;
    }

    // ------------- the two exits -------------

    /// <summary>The Ready Up: hold the start, reveal, then start the run again. False holds the start.</summary>
    public static bool OnLobbyStart(MenuPageLobby lobby)
    {
        if (!IsHost) return true;
        // A player joining is left to the game's own handling.
        if (lobby.joiningPlayer) return true;

        return HoldForReveal(() =>
        {
            if (lobby) lobby.ButtonStart();
        });
    }

    /// <summary>The truck was sent off: start the reveal straight away.</summary>
    public static void OnTruckSent()
    {
        if (IsHost && Context == VoteContext.Truck && Phase == Phase.Open) BeginReveal();
    }

    /// <summary>The truck's exit: the move is held while the reveal runs, then goes on.</summary>
    public static bool OnTruckDepart(TruckScreenText screen)
    {
        if (!IsHost || Context != VoteContext.Truck) return true;

        return HoldForReveal(() =>
        {
            if (screen) screen.GotoNextLevel();
        });
    }

    private static bool HoldForReveal(Action resume)
    {
        // True lets the game's start or departure go ahead untouched.
        if (Phase == Phase.Closed || Phase == Phase.Locked) return true;
        _afterReveal = resume;
        // If a reveal is already running, only the resume action is replaced.
        if (Phase == Phase.Open) BeginReveal();
        return false;
    }

    // ------------- the winner, named and ready -------------

    /// <summary>Hand the voted map to the next run, closing the round.</summary>
    public static Level ConsumeWinner(RunManager rm)
    {
        // A round still open is decided on the spot. With no ballots and the full pool it yields
        // null, leaving the choice to the game.
        var name = Phase switch
        {
            Phase.Open => Votes.Count > 0 || Shortlisted
                ? VoteLogic.Resolve(Candidates, Votes.Values, PreviousLevel, Rng)
                : null,
            Phase.Revealing or Phase.Locked => Winner,
            _ => null
        };
        // With nothing open and nothing decided, state is left alone and nothing is broadcast.
        if (Phase == Phase.Closed && name == null) return null;

        var level = name == null ? null : rm.levels.FirstOrDefault(l => l && l.name == name);

        // One run, one vote: the round closes here whether a map was found or not.
        Phase = Phase.Closed;
        Votes.Clear();
        // Winner survives the close for display. It is null when the name matches no level in
        // rm.levels.
        Winner = level ? level.name : null;
        _deadline = -1f;
        _afterReveal = null;
        Broadcast();

        if (level) Plugin.Log.LogInfo("Loading voted map " + level.name);
        return level;
    }

    /// <summary>Who a ballot belongs to, by player name.</summary>
    public static string PlayerName(int actor)
    {
        if (!SemiFunc.IsMultiplayer())
        {
            var me = SemiFunc.PlayerAvatarLocal();
            return me ? SemiFunc.PlayerGetName(me) : "You";
        }

        var avatar = SemiFunc.PlayerGetAll().FirstOrDefault(p => p && p.photonView && p.photonView.OwnerActorNr == actor);
        return avatar ? avatar.playerName
            : PhotonNetwork.CurrentRoom?.GetPlayer(actor)?.NickName ?? "?";
    }
}
