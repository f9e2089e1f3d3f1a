using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace MapVote;

/// <summary>
/// One vote and its life: the ballots, the winner, and the wire protocol every player shares.
/// Runs wherever a voting screen is up, and nowhere else.
/// </summary>
internal static class VoteSession
{
    /// <summary>
    /// Closed, then Open, then Revealing, then Locked, then back to Closed in ConsumeWinner. A
    /// client only copies what the host sends.
    /// </summary>
    public static Phase Phase { get; private set; } = Phase.Closed;

    /// <summary>The level to load. Set during the reveal.</summary>
    public static string Winner { get; private set; }

    /// <summary>What the host picked, or <c>null</c>. <see cref="VoteLogic.RandomChoice"/> or a map. Broadcast, so a late
    /// joiner sees it.</summary>
    public static string HostPick { get; private set; }

    /// <summary>True when the host ruled: the winner of the run is not the winner of a vote.</summary>
    public static bool HostPickedMap => HostPick != null && HostPick != VoteLogic.RandomChoice;

    /// <summary>Bumps when anything the screen draws has changed, so the screen can repaint.</summary>
    public static int Revision { get; private set; }

    /// <summary>Seconds until the current phase ends on its own, or -1 for no such limit. Computed, so it drifts no
    /// faster than the clock and a late joiner's count is no different.</summary>
    public static float SecondsLeft => _deadline < 0 ? -1f : Mathf.Max(0f, _deadline - Time.unscaledTime);

    public static bool IsHost => SemiFunc.IsMasterClientOrSingleplayer();

    /// <summary>Who this client is, or 1 offline.</summary>
    public static int LocalActor => !SemiFunc.IsMultiplayer() ? 1 : PhotonNetwork.LocalPlayer.ActorNumber;

    /// <summary>How many players a vote waits for. Offline that is 1.</summary>
    public static int PlayerCount => !SemiFunc.IsMultiplayer() ? 1 : PhotonNetwork.CurrentRoom?.PlayerCount ?? 1;

    /// <summary>Every ballot, keyed by voter. The host's copy is the truth.</summary>
    public static readonly Dictionary<int, string> Votes = new();

    private static float _deadline = -1f;
    private static List<string> _candidates = new();
    private static readonly System.Random Rng = new();

    /// <summary>This client's choice, or <c>null</c>.</summary>
    public static string MyVote => Votes.TryGetValue(LocalActor, out string mine) ? mine : null;

    /// <summary>Every level REPOLib knows, in load order.</summary>
    public static IReadOnlyList<Level> Pool
    {
        get { SyncPool(); return _pool; }
    }

    public static IReadOnlyList<string> PoolNames
    {
        get { SyncPool(); return _poolNames; }
    }

    public static bool TryGetPoolLevel(string name, [NotNullWhen(true)] out Level level)
    {
        SyncPool();
        return _poolByName.TryGetValue(name, out level);
    }

    /// <summary>The maps actually on the paper: the shortlist, or the whole pool when there is none.</summary>
    public static IReadOnlyList<string> Candidates => _candidates.Count > 0 ? _candidates : PoolNames;
    /// <summary>
    /// Null with no run manager or no previous level.
    /// </summary>
    public static string PreviousLevel => RunManager.instance && RunManager.instance.previousRunLevel ? RunManager.instance.previousRunLevel.name : null;

    /// <summary>The rule the open was drawn under, taken once at Open so the screen and the roll agree.</summary>
    public static VoteMode Mode => _mode;

    /// <summary>Maps loaded this run, newest first. It resets when a new run begins (cleared at the main menu),
    /// so the rule is per run.</summary>
    private static readonly List<string> Played = new();

    /// <summary>What a draw skips, newest first. Falls back to the game's own rule: the level just played.</summary>
    public static IReadOnlyList<string> Recent => _recent ?? VanillaRecent;
    private static IReadOnlyList<string> VanillaRecent => PreviousLevel is string p ? new[] { p } : Array.Empty<string>();

    /// <summary>Each map's share from <see cref="Votes"/>, balanced exactly as the roll will do. The odds box reads this.</summary>
    public static Dictionary<string, float> Odds() => VoteLogic.Odds(Candidates, Votes.Values, Recent, Mode);

    private static string Resolve() => VoteLogic.Resolve(Candidates, Votes.Values, Recent, Mode, Rng);

    /// <summary>This run's recent maps, newest first, limited by <see cref="Plugin.RecentMapsToSkip"/>.</summary>
    private static List<string> HostRecent() => VoteLogic.Recent(PreviousLevel, Played, Plugin.RecentMapsToSkip.Value);

    /// <summary>Maps in the pool minus the excluded ones, so the overlay says how many the run still has. Falls back to the pool.</summary>
    private static int _allowedCount;
    /// <summary>
    /// 0 means no count is known yet, as on a client before the first state or after a reset.
    /// </summary>
    public static int MapsAllowed => _allowedCount > 0 ? _allowedCount : PoolNames.Count;

    private static string _exclusionNote;

    /// <summary>
    /// The pool minus <see cref="Plugin.ExcludedMaps"/>. What the list leaves out, and what it names that the
    /// pool does not have, is logged once per change.
    /// </summary>
    private static List<string> AllowedMaps()
    {
        IReadOnlyList<string> pool = PoolNames;
        HashSet<string> excluded = VoteLogic.NameList(Plugin.ExcludedMaps.Value);
        List<string> allowed = VoteLogic.Allowed(pool, excluded, MapInfo.DisplayName);
        // An empty list clears the note, so putting the same list back logs it again.
        if (excluded.Count == 0)
        {
            _exclusionNote = null;
            return allowed;
        }
        // Pool maps that Allowed dropped.
        List<string> banned = pool.Where(m => !allowed.Contains(m)).ToList();
        // Entries that match no map in the pool, neither by name nor by display name.
        List<string> missing = excluded.Where(n => !pool.Any(m => excluded.Comparer.Equals(m, n) || excluded.Comparer.Equals(MapInfo.DisplayName(m), n))).ToList();
        static string Describe(string map) => MapInfo.DisplayName(map) + " (" + map + ")";
        // The log key. A change in what is left out, what is unmatched or the count logs again.
        // Anything else stays quiet.
        string note = $"{string.Join(",", banned)}|{string.Join(",", missing)}|{allowed.Count}";
        if (note == _exclusionNote)
        {
            return allowed;
        }
        _exclusionNote = note;
        if (banned.Count > 0)
        {
            Plugin.Log.LogInfo("ExcludedMaps leaves out " + string.Join(", ", banned.Select(Describe)));
        }
        else if (missing.Count < excluded.Count)
        {
            // Entries matched maps yet none was left out, which is read here as the list covering
            // every map.
            Plugin.Log.LogWarning("ExcludedMaps names every map, so it is ignored: the vote needs maps to vote on");
        }
        if (missing.Count > 0)
        {
            Plugin.Log.LogWarning("ExcludedMaps has no map called " + string.Join(", ", missing) + ". The maps are " + string.Join(", ", pool.Select(Describe)));
        }
        return allowed;
    }

    /// <summary>Remember a map just loaded, whether or not the vote called the shot. Keeps the last ten.</summary>
    public static void OnRunLevel(Level level)
    {
        if (!level)
        {
            return;
        }
        string name = level.name;
        // Removing first keeps names unique and moves a replayed map to the front. Example:
        // [A,B,C] and B loads, giving [B,A,C].
        Played.Remove(name);
        Played.Insert(0, name);
        if (Played.Count > Plugin.MaxRecentMaps)
        {
            Played.RemoveRange(Plugin.MaxRecentMaps, Played.Count - Plugin.MaxRecentMaps);
        }
    }

    /// <summary>A new run starts fresh: the next vote must not inherit the last run's maps as off-limits.</summary>
    public static void ForgetPlayed() => Played.Clear();

    private static readonly List<Level> PoolSource = new();
    private static IReadOnlyList<Level> _pool = Array.Empty<Level>();
    private static IReadOnlyList<string> _poolNames = Array.Empty<string>();
    private static Dictionary<string, Level> _poolByName = new();

    /// <summary>
    /// Keeps our own list in step with REPOLib's level list. Membership is compared by reference, not just
    /// by count, so a list that changed without changing size is still picked up.
    /// </summary>
    private static void SyncPool()
    {
        IReadOnlyList<Level> all = Levels.AllLevels;
        if (!PoolStale(all))
        {
            return;
        }
        PoolSource.Clear();
        List<Level> pool = new(all.Count);
        List<string> names = new(all.Count);
        Dictionary<string, Level> byName = new(all.Count);
        foreach (Level level in all)
        {
            // Every entry goes in, dead or not, so the next staleness check lines up by index.
            PoolSource.Add(level);
            if (!level)
            {
                continue;
            }
            string name = level.name;
            pool.Add(level);
            names.Add(name);
            // With two levels of the same name the first wins the lookup, though both stay in the
            // pool and the name list.
            byName.TryAdd(name, level);
        }
        _pool = pool.AsReadOnly();
        _poolNames = names.AsReadOnly();
        _poolByName = byName;
    }

    /// <summary>Counting the live levels keeps a dead Unity handle from masking a real reload.</summary>
    private static bool PoolStale(IReadOnlyList<Level> all)
    {
        // Compared by index against every entry seen last time, dead ones included. PoolSource
        // keeps dead handles so the indices line up.
        if (all.Count != PoolSource.Count)
        {
            return true;
        }
        int live = 0;
        for (int i = 0; i < all.Count; i++)
        {
            Level level = all[i];
            if (!ReferenceEquals(level, PoolSource[i]))
            {
                return true;
            }
            live += level ? 1 : 0;
        }
        // A level destroyed in place keeps its reference but tests false. Example: 12 entries, one
        // destroyed, so live is 11 against a pool of 12 and the pool is rebuilt.
        return live != _pool.Count;
    }

    public static VoteContext Context
    {
        get
        {
            RunManager rm = RunManager.instance;
            if (!rm || !rm.levelCurrent)
            {
                return VoteContext.None;
            }
            // The lobby menu is checked first. The truck also needs its switch on and the game in
            // play.
            if (rm.levelCurrent == rm.levelLobbyMenu && Plugin.VoteInLobbyMenu.Value)
            {
                return VoteContext.LobbyMenu;
            }
            if (rm.levelCurrent == rm.levelLobby && Plugin.VoteInTruck.Value && InTruck(rm))
            {
                return VoteContext.Truck;
            }
            return VoteContext.None;
        }
    }

    /// <summary>
    /// The lobby level must be generated, be the level loaded, and the game must be in play, which rules out
    /// a lobby that is still loading or already leaving.
    /// </summary>
    private static bool InTruck(RunManager rm)
    {
        LevelGenerator lg = LevelGenerator.Instance;
        GameDirector gd = GameDirector.instance;
        if (!lg || !lg.Generated || lg.Level != rm.levelLobby || !gd)
        {
            return false;
        }
        GameDirector.gameState s = gd.currentState;
        // Only these two states count as in play. Loading or leaving returns false.
        return s == GameDirector.gameState.Main || s == GameDirector.gameState.Truck;
    }

    // ---- network layer ---------------------------------------------------

    private static NetworkedEvent _cast;
    private static NetworkedEvent _state;
    private static NetworkedEvent _syncRequest;

    public static void RegisterEvents()
    {
        _cast = new("MapVotePlusPlus.Cast", OnCast);
        _state = new("MapVotePlusPlus.State", OnState);
        // Every client registers this, but only the host answers.
        _syncRequest = new("MapVotePlusPlus.SyncRequest", _ => { if (IsHost) Broadcast(); });
    }

    /// <summary>
    /// Runs every frame: follows the vote context, opens a vote as host or asks the host for its state as a
    /// client, and locks the vote once the reveal has run its time.
    /// </summary>
    public static void Tick()
    {
        RunManager rm = RunManager.instance;
        // Main menu first, and before the host check: whoever hosted the last run would keep a leftover vote
        // otherwise. Played and the host's memory go too: a new game is a new game.
        if (rm && rm.levelCurrent && rm.levelCurrent == rm.levelMainMenu)
        {
            // Only when something is left, so sitting in the main menu does not bump Revision
            // every frame.
            if (Phase != Phase.Closed || Winner != null)
            {
                ResetLocal();
            }
            Played.Clear();
            if (HostCheck.Forget())
            {
                Revision++;
            }
            // Forgetting the context makes the next lobby count as a change, so it opens or asks
            // for state again.
            _lastContext = VoteContext.None;
            return;
        }

        VoteContext now = Context;
        bool host = IsHost;
        if (now != _lastContext || host != _lastIsHost)
        {
            // A client that lost the host role drops what it held as host. The new host's state
            // replaces it.
            if (_lastIsHost && !host)
            {
                ResetLocal();
            }
            _lastContext = now;
            _lastIsHost = host;
            if (now != VoteContext.None)
            {
                if (!host)
                {
                    // Asks rather than waits, since a late joiner heard no earlier broadcast. The
                    // host answers with a full Broadcast.
                    _syncRequest.RaiseEvent(null, NetworkingEvents.RaiseMasterClient, SendOptions.SendReliable);
                    HostCheck.Asked();
                }
                else if (Phase == Phase.Closed)
                {
                    Open();
                }
                else
                {
                    // A host arriving with a vote already open keeps its ballots and only resends
                    // them.
                    Broadcast();
                }
            }
        }

        // A player who left takes their ballot along: Broadcast drops it and resends the tally.
        if (host && Phase == Phase.Open && PlayerCount != _lastPlayerCount)
        {
            Broadcast();
        }
        _lastPlayerCount = PlayerCount;

        if (HostCheck.Update(now, host))
        {
            Revision++;
        }

        // Host only: once the reveal has shown long enough, lock the vote and resume what waited on it.
        if (!host || now == VoteContext.None || _deadline < 0f || Time.unscaledTime < _deadline)
        {
            return;
        }
        // Only a reveal sets a deadline on the host, and Lock sets it back to -1, so this fires
        // once.
        if (Phase == Phase.Revealing)
        {
            Lock();
        }
    }

    private static bool _lastIsHost;

    private static int _lastPlayerCount;

    private static VoteContext _lastContext;

    /// <summary>This client pressed a ballot button: a map, or the same map again to withdraw. Applied locally
    /// at once so the screen does not lag, then sent to the host.</summary>
    public static void Cast(string choice)
    {
        if (Phase != Phase.Open || HostCheck.Support != HostSupport.Ok)
        {
            return;
        }
        // Casting the ballot you already hold turns into a withdrawal. "" is the withdrawal value
        // on the wire too.
        if (MyVote == choice)
        {
            choice = "";
        }
        if (choice == "")
        {
            Votes.Remove(LocalActor);
        }
        else
        {
            Votes[LocalActor] = choice;
        }
        Revision++;
        // The empty choice is sent as well, so the host drops this voter.
        _cast.RaiseEvent(choice, NetworkingEvents.RaiseMasterClient, SendOptions.SendReliable);
    }

    /// <summary>Clears this client's ballot: <see cref="Cast"/>'s toggle, so clearing means casting the same map again.</summary>
    public static void ClearMyVote()
    {
        if (MyVote != null)
        {
            Cast(MyVote);
        }
    }

    /// <summary>Host only: take a ballot, reject if off-paper, echo to all.</summary>
    private static void OnCast(EventData e)
    {
        if (!IsHost || Phase != Phase.Open)
        {
            return;
        }
        // Data that is not a string counts as a withdrawal.
        string choice = e.CustomData as string ?? "";
        if (choice == "")
        {
            Votes.Remove(e.Sender);
        }
        else if (choice == VoteLogic.RandomChoice || Candidates.Contains(choice))
        {
            // Keyed by sender, so each player has one ballot and a new one replaces the old.
            Votes[e.Sender] = choice;
        }
        else
        {
            // An off-paper ballot is dropped with no echo. The sender's own copy stands until the
            // next state message replaces Votes.
            return;
        }
        Broadcast();
    }

    /// <summary>Clients only: take the host's state as the truth.</summary>
    private static void OnState(EventData e)
    {
        // Fewer than five entries is not a state message at all. From s[5] on, each entry is
        // optional and defaults when absent. Only the master client speaks for the host.
        if (IsHost || e.Sender != PhotonNetwork.CurrentRoom?.MasterClientId || e.CustomData is not object[] s || s.Length < 5)
        {
            return;
        }
        // A host whose protocol is known not to match is not listened to, so its payload never
        // overwrites ours.
        if (HostCheck.Support == HostSupport.Mismatch)
        {
            return;
        }
        HostCheck.Heard();
        Phase = (Phase)(int)s[0];
        float seconds = (float)s[1];
        // The host sends seconds left, not a time, because each client's unscaledTime differs.
        // Example: 3.2 sent, local clock at 100, so the deadline here is 103.2.
        _deadline = seconds < 0 ? -1f : Time.unscaledTime + seconds;
        Votes.Clear();
        int[] actors = (int[])s[2];
        string[] cast = (string[])s[3];
        for (int i = 0; i < actors.Length && i < cast.Length; i++)
        {
            Votes[actors[i]] = cast[i];
        }
        string winner = (string)s[4];
        Winner = winner != null && winner.Length > 0 ? winner : null;
        // s[5] is the shortlist. Each later key is read only when present.
        _candidates = s.Length > 5 && s[5] is string[] c ? c.ToList() : new List<string>();
        // s[6] is the mode, sent as an int; an unknown value reads as the default.
        _mode = s.Length > 6 && s[6] is int m && Enum.IsDefined(typeof(VoteMode), m) ? (VoteMode)m : VoteMode.Lottery;
        // s[7] is the host's recent maps. null falls back to the game's own rule.
        _recent = s.Length > 7 ? s[7] as string[] : null;
        // s[8] is how many maps the host's pool allows, which is what the overlay counts against.
        _allowedCount = s.Length > 8 && s[8] is int a ? a : 0;
        // s[9] is the host's pick, "" for the vote.
        HostPick = s.Length > 9 && s[9] is string h && h.Length > 0 ? h : null;
        Revision++;
    }

    private static void Broadcast()
    {
        if (SemiFunc.IsMultiplayer() && PhotonNetwork.CurrentRoom != null)
        {
            foreach (int actor in Votes.Keys.Where(a => PhotonNetwork.CurrentRoom.GetPlayer(a) == null).ToList())
            {
                Votes.Remove(actor); // a voter who left mid-vote must not count
            }
        }
        Revision++;
        // Only the host's state goes out; a client that closes its own copy tells no one.
        if (!IsHost)
        {
            return;
        }
        // The order is the wire protocol. Indices must match OnState, and a new entry can only go
        // on the end. Null strings go out as "", and OnState reads "" back as null.
        object[] s = new object[10]
        {
            (int)Phase, SecondsLeft,
            Votes.Keys.ToArray(), Votes.Values.ToArray(),
            Winner ?? "", _candidates.ToArray(), (int)_mode, Recent.ToArray(), _allowedCount, HostPick ?? "",
        };
        _state.RaiseEvent(s, NetworkingEvents.RaiseOthers, SendOptions.SendReliable);
    }

    // ---- host-side state machine -----------------------------------------

    private static void Open()
    {
        Phase = Phase.Open;
        Votes.Clear();
        Winner = null;
        HostPick = null;
        // An open vote has no timer. It ends when the lobby starts or the truck leaves.
        _deadline = -1f;
        // Drawn before the broadcast so the shortlist, mode and recent maps go out with the open.
        Draw();
        Broadcast();
    }

    /// <summary>
    /// Shortlist the pool and snapshot the rule, once, so the screen, the roll and every late joiner agree.
    /// </summary>
    private static void Draw()
    {
        TakeRules();
        List<string> maps = AllowedMaps();
        _allowedCount = maps.Count;
        _candidates = VoteLogic.Shortlist(maps, Recent, Plugin.MapLimit, Rng);
        if (Shortlisted)
        {
            Plugin.Log.LogInfo($"Vote is on {_candidates.Count} map(s): {string.Join(", ", _candidates)}");
        }
        // One recent map is the game's own rule. Only more than that is worth logging.
        if (Recent.Count > 1)
        {
            Plugin.Log.LogInfo("Random draws skip recent maps where they can: " + string.Join(", ", Recent));
        }
    }

    /// <summary>The configured mode and the host's recent maps: the inputs the open snapshots.</summary>
    private static void TakeRules()
    {
        _mode = Plugin.Mode.Value;
        _recent = HostRecent();
    }

    /// <summary>Host only: the ban list changed while the vote is open, so draw the new pool in place of the old.</summary>
    public static void Redraw()
    {
        if (!IsHost || Phase != Phase.Open)
        {
            return;
        }
        Draw();
        // A map that left the paper takes its ballots with it. Random ballots always stay.
        foreach (int actor in Votes.Where(v => v.Value != VoteLogic.RandomChoice && !_candidates.Contains(v.Value)).Select(v => v.Key).ToList())
        {
            Votes.Remove(actor);
        }
        Broadcast();
    }

    /// <summary>Host only: the mode or the recent-maps limit changed while the vote is open, so take it
    /// for the next roll. The shortlist already on the paper stays; the change shows in the odds box at once.</summary>
    public static void RulesChanged()
    {
        if (!IsHost || Phase != Phase.Open)
        {
            return;
        }
        // Only the rules are taken again. The shortlist and the ballots stay as they are.
        TakeRules();
        Broadcast();
    }

    /// <summary>Host only: voting was switched off here mid-vote. Drop every ballot and close, so the game
    /// draws for itself.</summary>
    public static void CloseIfSwitchedOff()
    {
        if (!IsHost || Phase != Phase.Open || Context != VoteContext.None)
        {
            return;
        }
        Phase = Phase.Closed;
        Votes.Clear();
        Winner = null;
        HostPick = null;
        _deadline = -1f;
        Broadcast();
    }

    /// <summary>True when the shortlist leaves some allowed maps out. Computed, like <see cref="SecondsLeft"/>,
    /// so a late joiner agrees with the host without being told.</summary>
    public static bool Shortlisted => _candidates.Count > 0 && _candidates.Count < MapsAllowed;

    /// <summary>Tally and start the reveal. Host only.</summary>
    private static void BeginReveal()
    {
        Reveal(Resolve(), $"Vote closed with {Votes.Count} ballot(s)");
    }

    /// <summary>Host only: pick the next map and reveal now, overriding any ballot.</summary>
    public static void PickForEveryone(string choice)
    {
        if (!IsHost || Phase != Phase.Open)
        {
            return;
        }
        string next = VoteLogic.ResolveHostPick(Candidates, choice, Recent, Rng);
        // A choice that resolves to no map leaves the vote open and untouched.
        if (next == null)
        {
            return;
        }
        // Set before Reveal, which broadcasts it and hands it to Stats.
        HostPick = choice;
        Reveal(next, choice == VoteLogic.RandomChoice ? "Host picked Random" : "Host picked the next map");
    }

    private static void Reveal(string winner, string how)
    {
        Winner = winner;
        Phase = Phase.Revealing;
        // Tick locks the vote once this passes. Nothing else ends a reveal.
        _deadline = Time.unscaledTime + RevealSeconds;
        Plugin.Log.LogInfo($"{how}; next map: {winner}");
        Broadcast();
        Stats.Rolled(winner, Context, HostPick, Candidates, Votes.Values);
    }

    /// <summary>
    /// Host only, once the reveal has run its time: lock the vote, tell everyone, and resume whatever was
    /// held for the reveal.
    /// </summary>
    private static void Lock()
    {
        Phase = Phase.Locked;
        _deadline = -1f;
        Broadcast();
        // Taken and cleared before it runs: the resume presses start or departs again, which
        // re-enters HoldForReveal. Phase is Locked by then, so that second call lets the game go
        // on instead of holding once more.
        Action resume = _afterReveal;
        _afterReveal = null;
        resume?.Invoke();
    }

    /// <summary>Back to nothing, on this client only.</summary>
    private static void ResetLocal()
    {
        Phase = Phase.Closed;
        Votes.Clear();
        Winner = null;
        HostPick = null;
        _deadline = -1f;
        _afterReveal = null;
        _candidates = new List<string>();
        _mode = VoteMode.Lottery;
        _recent = null;
        _allowedCount = 0;
        Revision++;
    }

    private static IReadOnlyList<string> _recent;

    /// <summary>Host only: holds the lobby's start until the reveal is over, then presses start again.</summary>
    public static bool OnLobbyStart(MenuPageLobby lobby)
    {
        if (!IsHost)
        {
            return true;
        }
        // A player joining passes through untouched.
        if (lobby.joiningPlayer)
        {
            return true;
        }
        // The lobby may be gone by the time the reveal ends.
        return HoldForReveal(() => { if (lobby) lobby.ButtonStart(); });
    }

    /// <summary>The host sends the truck: close the vote here and start the reveal.</summary>
    public static void OnTruckSent()
    {
        if (IsHost && Context == VoteContext.Truck && Phase == Phase.Open)
        {
            BeginReveal();
        }
    }

    /// <summary>
    /// <see cref="HoldForReveal"/> for the truck: the hold is an early return of GotoNextLevel itself, which is
    /// called again once the reveal is over.
    /// </summary>
    public static bool OnTruckDepart(TruckScreenText screen)
    {
        if (!IsHost || Context != VoteContext.Truck)
        {
            return true;
        }
        // The screen may be gone by the time the reveal ends.
        return HoldForReveal(() => { if (screen) screen.GotoNextLevel(); });
    }

    /// <summary>True when the game may go on; otherwise the action is held and resumed once the reveal is over.</summary>
    private static bool HoldForReveal(Action resume)
    {
        // Only an open or revealing vote holds the game. Closed and Locked pass straight through.
        if (Phase != Phase.Open && Phase != Phase.Revealing)
        {
            return true;
        }
        // One slot. A second hold during the same reveal replaces the first resume.
        _afterReveal = resume;
        // Open -> close ourselves; Revealing -> ride the one already running.
        if (Phase == Phase.Open)
        {
            // Stored first, because the reveal's lock runs the resume.
            BeginReveal();
        }
        return false;
    }

    /// <summary>
    /// Everyone, host included: called where the game asks for the next level. It also consumes the vote, so the
    /// next lobby does not inherit this one. Null leaves the pick to the game.
    /// </summary>
    public static Level ConsumeWinner(RunManager rm)
    {
        if (Phase == Phase.Closed)
        {
            return DrawWithoutVote(rm);
        }
        string name = Phase switch
        {
            // With no ballots and a pool the game would draw from the same way, the game draws for itself.
            Phase.Open when Votes.Count > 0 || !DrawsLikeGame(Candidates, Recent) => Resolve(),
            Phase.Open => null,
            Phase.Revealing or Phase.Locked => Winner,
            _ => null,
        };
        // Null or an unknown name gives null, and the game draws for itself.
        Level winner = Find(rm, name);
        Phase = Phase.Closed;
        Votes.Clear();
        // After the close, Winner holds the name actually loaded, or null when the game picks.
        Winner = winner ? winner.name : null;
        if (!winner)
        {
            // With no level found, the game draws, so the host's pick no longer describes the
            // load.
            HostPick = null;
        }
        _deadline = -1f;
        _afterReveal = null;
        Broadcast();
        if (winner)
        {
            Plugin.Log.LogInfo(HostPickedMap ? "Loading the host's pick " + winner.name : "Loading voted map " + winner.name);
        }
        return winner;
    }

    /// <summary>
    /// No vote was held: draw under the host's map rules, unless the game's own draw would come out the same,
    /// in which case the game draws for itself.
    /// </summary>
    private static Level DrawWithoutVote(RunManager rm)
    {
        List<string> maps = AllowedMaps();
        List<string> recent = HostRecent();
        if (DrawsLikeGame(maps, recent))
        {
            return null;
        }
        Level winner = Find(rm, VoteLogic.Resolve(maps, Array.Empty<string>(), recent, Plugin.Mode.Value, Rng));
        if (winner)
        {
            Plugin.Log.LogInfo("No vote here: loading " + winner.name + ", drawn by the host's map rules");
        }
        return winner;
    }

    /// <summary>
    /// True when the next level would be drawn just as the game draws it (<see cref="VoteLogic.DrawsLikeGame"/>).
    /// </summary>
    private static bool DrawsLikeGame(IReadOnlyList<string> pool, IReadOnlyList<string> recent)
    {
        return VoteLogic.DrawsLikeGame(pool, recent, PoolNames, PreviousLevel);
    }

    private static Level Find(RunManager rm, string name)
    {
        // Looked up in the run's own level list, not the pool, and dead entries are skipped.
        return name == null ? null : rm.levels.FirstOrDefault(l => l && l.name == name);
    }

    public static string PlayerName(int actor)
    {
        if (!SemiFunc.IsMultiplayer())
        {
            PlayerAvatar solo = SemiFunc.PlayerAvatarLocal();
            // Offline, the local avatar's name, or "You" before it exists.
            return solo ? SemiFunc.PlayerGetName(solo) : "You";
        }
        foreach (PlayerAvatar p in SemiFunc.PlayerGetAll())
        {
            if (p && p.photonView && p.photonView.OwnerActorNr == actor)
            {
                return p.playerName;
            }
        }
        // A player with no avatar yet falls back to the room's nickname, then "?".
        return PhotonNetwork.CurrentRoom?.GetPlayer(actor)?.NickName ?? "?";
    }

    /// <summary>How long the reveal shows before the vote locks.</summary>
    public const float RevealSeconds = 4.6f;

    /// <summary>Host only: what to do once the reveal lands.</summary>
    private static Action _afterReveal;

    /// <summary>The mode the current vote was opened under.</summary>
    private static VoteMode _mode;
}

/// <summary>Where a vote can happen. Everything else leaves the game alone.</summary>
internal enum VoteContext
{
    None,
    /// <summary>First screen of a new run.</summary>
    LobbyMenu,
    /// <summary>The truck, between rounds.</summary>
    Truck,
}
