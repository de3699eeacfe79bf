using ALDENO.Types;

namespace ALDENO.ExternalRatings.Models;

/// <summary>
/// A tournament protocol read from an external rating site, with the import state that the import
/// adds to it (<see cref="DbId"/>, <see cref="TelegramIds"/> and the imported counts).
/// </summary>
public record ExternalTournament
{
    /// <summary>
    /// The id of the stored <c>ExternalTournamentModel</c>; 0 until the tournament is stored.
    /// </summary>
    public int DbId { get; set; }

    /// <summary>
    /// The tournament's name on the site.
    /// </summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// The canonical link of the tournament (the provider's GetNormalizedUri form).
    /// </summary>
    public required Uri Uri { get; init; }

    /// <summary>
    /// When the tournament took place, in UTC.
    /// </summary>
    public DateTime Date { get; init; }

    /// <summary>
    /// Whether the protocol is final.
    /// </summary>
    public TournamentStatus Status { get; init; }

    /// <summary>
    /// Every game of the protocol, those without a score (won or lost by default) included.
    /// </summary>
    public IReadOnlyList<ExternalGame> Games { get; init; } = [];

    /// <summary>
    /// The number of games in the protocol.
    /// </summary>
    public int GamesCount { get; init; }

    /// <summary>
    /// The number of games the import registered; set by the import.
    /// </summary>
    public int ImportedGamesCount { get; init; }

    /// <summary>
    /// The number of players in the protocol.
    /// </summary>
    public int PlayersCount { get; init; }

    /// <summary>
    /// The number of the chat's own players whose games were registered; set by the import.
    /// </summary>
    public int ImportedPlayersCount { get; init; }

    /// <summary>
    /// The rating of each player of the protocol on the site, by the player's id there.
    /// </summary>
    public IReadOnlyDictionary<int, int> PlayerRatings { get; init; } = new Dictionary<int, int>();

    /// <summary>
    /// How many tournaments each player has played on the site, by the player's id there. Holds the
    /// players whose count the page shows; the import adds the counts it learns from profiles.
    /// </summary>
    public Dictionary<int, int> PlayerTournamentsCount { get; init; } = new();

    /// <summary>
    /// The chat post that announces the import; set by the import.
    /// </summary>
    public TelegramIds TelegramIds { get; set; }
}
