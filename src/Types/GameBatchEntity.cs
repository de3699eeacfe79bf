using ALDENO.Commands.Models;
using ALDENO.DataProviders.Models;

namespace ALDENO.Types;

/// <summary>
/// One result of a batch: the command read from the message, the game registered for it, and the
/// status of the registration.
/// </summary>
public record GameBatchEntity(NewCommandData Command, GameModel? Game, GameRegistrationStatus Status);
