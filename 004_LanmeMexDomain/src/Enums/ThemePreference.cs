/*
 * Lists the theme choices; FollowSystem is zero, so it is the default.
 */
namespace LanmeMex.Domain.Enums;

public enum ThemePreference
{
    FollowSystem,
    Light,
    Dark
}
