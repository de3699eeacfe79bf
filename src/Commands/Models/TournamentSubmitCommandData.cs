namespace ALDENO.Commands.Models;

/// <summary>
/// /score: the score of the sender's current tournament match, the sender's games first; the
/// dialog asks for the score when the command lacks it.
/// </summary>
public class TournamentSubmitCommandData : AbstractCommandModel
{
    /// <summary>The tournament, when the sender named it; null takes the one the sender plays in.</summary>
    public int? TournamentId { get; set; }

    /// <summary>The sender's games.</summary>
    public decimal? Score1 { get; set; }

    /// <summary>The opponent's games.</summary>
    public decimal? Score2 { get; set; }

    /// <summary>
    /// Both scores are known.
    /// </summary>
    public bool IsFull() => Score1 != null && Score2 != null;

    /// <summary>
    /// The command's text after its name: an optional "#12" for the tournament, then the score,
    /// e.g. "3:1"; the score may be missing. False when the tournament is written wrong.
    /// </summary>
    public static bool TryParse(string? arguments, out TournamentSubmitCommandData command)
    {
        command = new TournamentSubmitCommandData();
        var text = arguments?.Trim() ?? string.Empty;
        if (text.StartsWith('#'))
        {
            var end = text.IndexOf(' ') is var space and >= 0 ? space : text.Length;
            if (!int.TryParse(text[1..end], System.Globalization.NumberStyles.None, null, out var id) || id <= 0)
            {
                return false;
            }

            command.TournamentId = id;
            text = text[end..];
        }

        if (Actions.NewGameAction.TryParseScore(text, out var score1, out var score2))
        {
            command.Score1 = score1;
            command.Score2 = score2;
        }

        return true;
    }
}
