using Telegram.Bot.Types;
using ALDENO.Commands.Models;
using ALDENO.DataProviders.Models;

namespace ALDENO.Actions;

public partial class UnclassifiedAction
{
    public Task RemoveJoinMessageAsync(Message message, CancellationToken cancellationToken) => throw new NotSupportedException();

    public void RemoveKeyboard(Message message, CancellationToken cancellationToken) => throw new NotSupportedException();

    public Task RefreshCommandsAsync(Message message, CancellationToken cancellationToken) => throw new NotSupportedException();

    public Task CancelCurrentDialogAsync(Message message, PlayerModel player, CancellationToken cancellationToken) => throw new NotSupportedException();

    public Task RecalculateRatingAsync(Message message, CancellationToken cancellationToken) => throw new NotSupportedException();

    public Task TestAsync(Message message, CancellationToken cancellationToken) => throw new NotSupportedException();

    public Task MigrateTagsAsync(Message message, CancellationToken cancellationToken) => throw new NotSupportedException();

    public Task SystemStatusAsync(Message message, CancellationToken cancellationToken) => throw new NotSupportedException();

    public Task ImportRatingAsync(Message message, RatingImportCommandData command, CancellationToken cancellationToken) => throw new NotSupportedException();
}
