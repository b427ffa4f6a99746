/*
 * Platforms a notification can be attributed to, with Other for anything besides Discord and
 * Telegram.
 */
namespace DynamicIsland.Core.Providers;

public enum NotificationPlatform
{
    Other,
    Discord,
    Telegram,
}
