namespace ALDENO.DataProviders.Models;

/// <summary>
/// A game listed on a confirmation message.
/// </summary>
public class ConfirmationMessageGameModel
{
    public int ConfirmationMessageId { get; set; }
    public ConfirmationMessageModel ConfirmationMessage { get; set; } = null!;
    public int GameId { get; set; }
    public GameModel Game { get; set; } = null!;
}
