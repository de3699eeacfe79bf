namespace ALDENO.PushNotifications;

/// <summary>
/// A push token of a player's device and its platform.
/// </summary>
public record FcmToken(string Token, FcmPlatform Platform);
