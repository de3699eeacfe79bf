namespace ALDENO.PushNotifications;

/// <summary>
/// The "Fcm" section of the settings: where <see cref="FcmNotificationService"/> posts its
/// Firebase Cloud Messaging HTTP v1 messages.
/// </summary>
public sealed class FcmSettings
{
    public const string SectionName = "Fcm";

    /// <summary>
    /// Address the FCM API is reached at, without the <c>/v1/...</c> part
    /// (for Google: https://fcm.googleapis.com).
    /// </summary>
    public string BaseUrl { get; set; } = string.Empty;

    /// <summary>
    /// The Firebase project the messages are sent through.
    /// </summary>
    public string ProjectId { get; set; } = string.Empty;

    /// <summary>
    /// How long one send may take before it is given up.
    /// </summary>
    public int RequestTimeoutSeconds { get; set; } = 10;

    /// <summary>
    /// <c>{BaseUrl}/v1/projects/{ProjectId}/messages:send</c>, or null when either part is missing.
    /// </summary>
    public Uri? SendUri =>
        string.IsNullOrWhiteSpace(BaseUrl) || string.IsNullOrWhiteSpace(ProjectId)
            ? null
            : new Uri($"{BaseUrl.TrimEnd('/')}/v1/projects/{Uri.EscapeDataString(ProjectId)}/messages:send");
}
