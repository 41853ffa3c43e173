namespace Pnyx.Core.Hotkeys;

/// <summary>
/// Named actions that can be bound to a hotkey.
/// </summary>
public enum HotkeyAction
{
    /// <summary>
    /// Names the toggle between muted and unmuted.
    /// </summary>
    MuteUnmute,
    DeafenUndeafen,
}
