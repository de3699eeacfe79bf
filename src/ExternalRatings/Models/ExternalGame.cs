using ALDENO.Types;

namespace ALDENO.ExternalRatings.Models;

/// <summary>
/// One game of an external tournament protocol. The scores are the sets each player won; both are
/// <see langword="null"/> for a game won or lost without play.
/// </summary>
public record ExternalGame
{
    public int Player1RttfId { get; init; }
    public HandType Player1HandType { get; init; }
    public string Player1Name { get; init; } = string.Empty;
    public int Player2RttfId { get; init; }
    public HandType Player2HandType { get; init; }
    public string Player2Name { get; init; } = string.Empty;
    public decimal? Score1 { get; init; }
    public decimal? Score2 { get; init; }
}
