namespace MapVote;

/// <summary>
/// Revealing is the only phase that starts the reel and withholds RevealedWinner.
/// </summary>
internal enum Phase { Closed, Open, Revealing, Locked }

/// <summary>
/// None hides the HUD and disables voting input.
/// </summary>
internal enum VoteContext { None, LobbyMenu, Truck }
