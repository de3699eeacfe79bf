using System.ComponentModel.DataAnnotations.Schema;
using ALDENO.Extensions;
using ALDENO.Types;

namespace ALDENO.DataProviders.Models;

/// <summary>
/// A game result between two hands.
/// </summary>
public class GameModel
{
    public int Id { get; set; }
    public int? ChatId { get; set; }
    public ChatModel? Chat { get; set; }
    public int? TelegramMessageId { get; set; }
    public int? TelegramTopicId { get; set; }
    public int? Player1MessageId { get; set; }
    public int? Player2MessageId { get; set; }
    public int PlayerHand1Id { get; set; }
    public HandModel PlayerHand1 { get; set; } = null!;
    public int PlayerHand2Id { get; set; }
    public HandModel PlayerHand2 { get; set; } = null!;
    public decimal Score1 { get; set; }
    public decimal Score2 { get; set; }
    public DateTime SubmitDate { get; set; }
    public DateTime? ConfirmDate { get; set; }
    public bool IsConfirmed1 { get; set; }
    public bool IsConfirmed2 { get; set; }
    public int? DiscardedById { get; set; }
    /// <summary>Computed by the database: both sides confirmed and nobody discarded.</summary>
    [DatabaseGenerated(DatabaseGeneratedOption.Computed)]
    public bool IsValuable { get; set; }
    public int StartRatingPlayer1 { get; set; }
    public int StartRatingPlayer2 { get; set; }
    public int RatingDelta1 { get; set; }
    public int RatingDelta2 { get; set; }
    public bool IsQualifyingMultiplierApplied { get; set; }
    public short ReminderAttempts { get; set; }
    public int? ExternalTournamentId { get; set; }
    public ExternalTournamentModel? ExternalTournament { get; set; }
    public int? TournamentId { get; set; }
    public TournamentModel? Tournament { get; set; }
    /// <summary>Set when the game is rated while a hand is still in qualification; stored with the game.</summary>
    public bool IsQualifying { get; set; }
    /// <summary>The first player as the cards show it; derived from the hand, not stored.</summary>
    [NotMapped]
    public PlayerHand PlayerCard1 => ToCard(PlayerHand1);
    /// <summary>The second player as the cards show it; derived from the hand, not stored.</summary>
    [NotMapped]
    public PlayerHand PlayerCard2 => ToCard(PlayerHand2);

    private static PlayerHand ToCard(HandModel hand) => new()
    {
        PlayerId = hand.PlayerId,
        TelegramUserId = hand.TelegramUserId,
        TelegramUsername = hand.TelegramUsername,
        Name = hand.Player?.GetDisplayName() ?? hand.Name,
        LanguageCode = hand.LanguageCode,
        HandType = hand.HandType,
    };

    public override string ToString() => $"#{Id} {PlayerHand1Id}-{PlayerHand2Id} {Score1}:{Score2}";
}
