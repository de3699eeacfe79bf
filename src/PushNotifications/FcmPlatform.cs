/*
 * Device platforms for an FCM token; Unknown is the default value.
 */
namespace ALDENO.PushNotifications;

public enum FcmPlatform {
    Unknown,
    Web,
    Android,
    iOS
}
