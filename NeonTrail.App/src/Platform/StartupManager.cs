/*
 * Switches sign-in startup by writing or deleting a string value under the current user's Run key.
 * IsEnabled rereads the registry every time. SetEnabled raises a change for IsEnabled after every
 * attempt, whether it succeeded or failed, so bound views re-query the real state. Registry
 * failures are reported through ErrorMessage instead of being thrown.
 */
using System.Security;
using Microsoft.Win32;

namespace NeonTrail.App.Platform;

/// <summary>
/// Sign-in startup behind a per-user run value, read from the registry on every read so the
/// switch always tells the truth.
/// </summary>
internal sealed class StartupManager : Observable
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "NeonTrail";
    private string? _errorMessage;

    public bool IsEnabled
    {
        get
        {
            using var run = Registry.CurrentUser.OpenSubKey(RunKey);
            // Only a string value counts as enabled; a value of any other kind reads as disabled.
            return run?.GetValue(ValueName) is string;
        }
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        set => Set(ref _errorMessage, value);
    }

    public void SetEnabled(bool enabled)
    {
        try
        {
            using var run = Registry.CurrentUser.CreateSubKey(RunKey, true);

            if (enabled)
            {
                // Quoting keeps a path that contains spaces as a single argument.
                run.SetValue(ValueName, "\"" + AppPaths.ExecutablePath + "\" --startup");
            }
            else
            {
                run.DeleteValue(ValueName, throwOnMissingValue: false);
            }

            // A successful change clears any earlier error message.
            ErrorMessage = null;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or SecurityException)
        {
            ErrorMessage = "Windows didn’t allow NeonTrail to change its startup setting. Please try again.";
        }

        OnPropertyChanged(nameof(IsEnabled));
    }
}
