namespace ALDENO.Types;

/// <summary>
/// Who may enter match results.
/// </summary>
public enum ResultInputMode
{
    Participants,
    OrganizerOnly
}
