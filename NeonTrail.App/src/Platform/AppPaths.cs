namespace NeonTrail.App.Platform;

/// <summary>
/// Where the app keeps its per-user files, and the executable it runs from.
/// </summary>
internal static class AppPaths
{
    /// <summary>
    /// Under the roaming AppData folder, so the data follows the user's profile.
    /// </summary>
    public static string DataFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "NeonTrail");

    /// <summary>The running executable, as the run key must name it.</summary>
    public static string ExecutablePath => Environment.ProcessPath
        ?? Path.Combine(AppContext.BaseDirectory, "NeonTrail.exe");
}
