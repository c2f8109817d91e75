/*
 * Maps a stored theme preference to one of two concrete themes, Darkroom or ClearLab. For "auto",
 * null or any unrecognized value, the choice follows the current user's Windows app light/dark
 * setting in the registry. Options supplies the selectable choices with localized labels, and
 * IsDark builds on Resolve.
 */
using Microsoft.Win32;

namespace PixBatch.App;

public static class UiThemes
{
    public const string Auto = "auto";
    public const string Darkroom = "darkroom";
    public const string ClearLab = "clearlab";
    public const string Default = Darkroom;

    /// <summary>
    /// Built anew on each read, so labels come from UiText at that moment.
    /// </summary>
    public static IReadOnlyList<Option> Options =>
    [
        new(Auto, UiText.T("settings.theme_auto")),
        new(Darkroom, UiText.T("settings.theme_darkroom")),
        new(ClearLab, UiText.T("settings.theme_clearlab"))
    ];

    /// <summary>
    /// Matching ignores case, so "CLEARLAB" resolves to ClearLab.
    /// </summary>
    public static string Resolve(string? preference)
    {
        if (string.Equals(preference, Darkroom, StringComparison.OrdinalIgnoreCase))
        {
            return Darkroom;
        }

        if (string.Equals(preference, ClearLab, StringComparison.OrdinalIgnoreCase))
        {
            return ClearLab;
        }

        return SystemIsLight() ? ClearLab : Darkroom;
    }

    public static bool IsDark(string? preference) => Resolve(preference) == Darkroom;

    public static bool SystemIsLight()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // Only an int value counts. A missing key, a missing value or another value type
            // yields false, which means dark.
            if (key?.GetValue("AppsUseLightTheme") is int value)
            {
                return value != 0;
            }
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or IOException or UnauthorizedAccessException)
        {
        }

        return false;
    }

    public sealed record Option(string Code, string Label);
}
