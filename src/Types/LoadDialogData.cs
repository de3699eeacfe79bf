using ALDENO.DataProviders.Models;

namespace ALDENO.Types;

/// <summary>
/// A stored dialog: the type of its command and the command serialized.
/// </summary>
public record LoadDialogData(string CommandType, string CommandObject, DialogModel Dialog);
