namespace ALDENO.Types;

/// <summary>
/// A private conversation of a player with another.
/// </summary>
public record ConversationInfo(int PlayerId, string Name, int UnreadCount, DateTime LastMessageDate);
