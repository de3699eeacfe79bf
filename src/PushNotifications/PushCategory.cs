/*
 * Three push categories; ActionRequired is first and is the default value.
 */
namespace ALDENO.PushNotifications;

public enum PushCategory {
    ActionRequired,
    Activity,
    Info
}
