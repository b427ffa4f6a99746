namespace DynamicIsland.Core.Chat;

/// <summary>The public chat platforms LOKA can show.</summary>
public enum ChatPlatform
{
    /// <summary>
    /// Unknown is the first value, so it is the default for an unset field.
    /// </summary>
    Unknown,
    Discord,
    Telegram,
    YouTube,
}
