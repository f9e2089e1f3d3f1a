/*
 * The four states a vote moves through, read by the HUD.
 */
namespace MapVote;

internal enum Phase { Closed, Open, Revealing, Locked }
