using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using NeonTrail.App.Native;
using NeonTrail.Gestures;

namespace NeonTrail.App.Platform;

/// <summary>
/// The apps the user naturally picks from: whatever Windows lists in its Apps folder by shell
/// name (classic, UWP, Settings, ...), sorted by name like they are in Start.
/// </summary>
internal static class AppCatalog
{
    private static IReadOnlyList<AppTarget>? _cache;

    /// <summary>
    /// Loaded on first access and kept for the process lifetime, so apps installed later appear
    /// only after a restart.
    /// </summary>
    public static IReadOnlyList<AppTarget> All => _cache ??= Load();

    private static List<AppTarget> Load()
    {
        var apps = new List<AppTarget>();

        try
        {
            var shell = Type.GetTypeFromProgID("Shell.Application");
            if (shell is null)
            {
                return apps;
            }

            dynamic shellApplication = Activator.CreateInstance(shell)!;
            dynamic folder = shellApplication.NameSpace("shell:AppsFolder");

            foreach (dynamic item in folder.Items())
            {
                string name = item.Name;
                string path = item.Path;
                if (!string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(path))
                {
                    // Keeping the "shell:" prefix makes Launch route this entry through explorer,
                    // and makes Icon use it as-is because it contains ':'.
                    apps.Add(new AppTarget(name, @"shell:AppsFolder\" + path));
                }
            }
        }
        catch (Exception ex) when (ex is COMException or InvalidCastException
                                     or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        {
            // No shell answering means the catalog keeps whatever was read so far.
        }

        // Names that differ only by case keep the first listing the shell returned. Sorting uses
        // the current culture, so the order follows the user's locale.
        return apps
            .GroupBy(app => app.Name, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderBy(app => app.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    public static void Launch(AppTarget app)
    {
        // Shell names go through explorer; everything else is started through the shell.
        var start = app.Launch.StartsWith("shell:", StringComparison.OrdinalIgnoreCase)
            ? new ProcessStartInfo("explorer.exe", app.Launch)
            : new ProcessStartInfo(app.Launch) { UseShellExecute = true };

        try
        {
            Process.Start(start);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
                                       or InvalidOperationException)
        {
            // The app went away since the list was taken; nothing useful the editor can do.
        }
    }

    private static readonly Dictionary<string, ImageSource?> Icons =
        new(StringComparer.OrdinalIgnoreCase);

    public static ImageSource? Icon(AppTarget app)
    {
        if (Icons.TryGetValue(app.Launch, out var cached))
        {
            return cached;
        }

        ImageSource? icon = null;
        // Shell names and full paths contain ':' or '\' and pass straight through. Only a bare
        // command such as firefox.exe gets looked up.
        var file = app.Launch.Contains(':') || app.Launch.Contains('\\')
            ? app.Launch
            : FindOnPath(app.Launch);

        // SHParseDisplayName resolves every listing the picker offers — AppsFolder packages,
        // App Paths commands such as firefox.exe, and full paths — through one vocabulary.
        if (file is not null
            && Win32.SHParseDisplayName(file, IntPtr.Zero, out var pidl, 0, out _) == 0)
        {
            try
            {
                var info = new Win32.SHFILEINFO();
                Win32.SHGetFileInfo(pidl, 0, ref info, (uint)Marshal.SizeOf<Win32.SHFILEINFO>(),
                    Win32.SHGFI_ICON | Win32.SHGFI_PIDL | Win32.SHGFI_SMALLICON);

                if (info.hIcon != IntPtr.Zero)
                {
                    BitmapSource bitmap = Imaging.CreateBitmapSourceFromHIcon(
                        info.hIcon, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                    // Frozen so the image can be used from threads other than the one that built
                    // it.
                    bitmap.Freeze();
                    icon = bitmap;
                    // The bitmap holds its own copy of the pixels, so the HICON can be destroyed
                    // right away.
                    Win32.DestroyIcon(info.hIcon);
                }
            }
            finally
            {
                // The pidl is freed whether or not an icon came back.
                Win32.CoTaskMemFree(pidl);
            }
        }

        // Misses stay cached as null.
        Icons[app.Launch] = icon;
        return icon;
    }

    /// <summary>A bare command name's listing, the way the shell resolves App Paths short names.</summary>
    private static string? FindOnPath(string file)
    {
        // Only these three folders are searched, in this order, and the first existing file wins.
        // A name found in none of them gets no icon.
        foreach (var directory in new[] {
            Environment.SystemDirectory,
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Microsoft", "WindowsApps") })
        {
            var candidate = Path.Combine(directory, file);
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        return null;
    }
}
