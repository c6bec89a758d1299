using Microsoft.Win32;

namespace NeonTrail.App.Platform;

/// <summary>
/// The shared personalization switch the Settings app and Explorer follow. Read with a plain
/// open on every decision, so a toggle made while the app is running is simply the next read.
/// </summary>
internal static class SystemTheme
{
    public static bool AppsUseLightTheme
    {
        get
        {
            using var personalize = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // A missing key, a missing value or a non-DWORD all read as dark. Only a non-zero
            // DWORD means light.
            return personalize?.GetValue("AppsUseLightTheme") is int light && light != 0;
        }
    }
}
