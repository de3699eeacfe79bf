using ALDENO.Types;

namespace ALDENO.Commands.Models;

/// <summary>
/// A game result read from a message: both players, the score, and which sides have already
/// confirmed it.
/// </summary>
public class NewCommandData : AbstractCommandModel
{
    public PlayerHand? Hand1 { get; set; }
    public PlayerHand? Hand2 { get; set; }
    public decimal? Score1 { get; set; }
    public decimal? Score2 { get; set; }
    public bool IsConfirmed1 { get; set; }
    public bool IsConfirmed2 { get; set; }

    /// <summary>
    /// Both players and both scores are known.
    /// </summary>
    public bool IsFull() => Hand1 != null && Hand2 != null && Score1 != null && Score2 != null;
}
