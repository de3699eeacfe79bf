using ALDENO.Types;

namespace ALDENO.Commands.Models;

/// <summary>
/// A selection of games to discard or revert: each game with its line and whether it is ticked,
/// the player who asked, and the message that shows the games.
/// </summary>
public class DiscardCommandData : AbstractCommandModel
{
    public Dictionary<int, (string text, bool isSelected)> Games { get; set; } = [];
    /// <summary>The Telegram user who opened the selection.</summary>
    public long InitiatorId { get; set; }
    public TelegramIds OriginalIds { get; set; }
    /// <summary>The imported tournament the games come from, if any.</summary>
    public int? ExternalTournamentId { get; set; }
}
