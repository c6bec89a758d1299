using System.Text.Json;
using NeonTrail.Gestures;
using NeonTrail.Trail;

namespace NeonTrail;

/// <summary>The window's last tab ("trail" or "gestures") and whether its motion section was open.</summary>
public sealed record UiState(string Tab, bool MotionExpanded);

/// <summary>
/// The settings the program runs on, kept in settings.json in the data folder: loaded once, and
/// saved whenever the trail or gesture settings change.
/// </summary>
public sealed class AppState : Observable
{
    private readonly string _path;
    private bool _toggleShortcutAvailable;

    public AppState(string folder)
    {
        _path = Path.Combine(folder, "settings.json");
        try
        {
            var stored = JsonSerializer.Deserialize<StoredState>(File.ReadAllText(_path));
            if (stored?.Trail is { } trail) Trail.Load(trail);
            if (stored?.Gestures is { Bindings: not null } gestures) Gestures.Load(gestures);
            if (stored?.Ui is { Tab: not null } ui) Ui = ui;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // A missing or unreadable file leaves the defaults.
        }

        Trail.PropertyChanged += (_, _) => Save();
        Gestures.PropertyChanged += (_, _) => Save();
    }

    public TrailSettings Trail { get; } = new();

    public GestureSettings Gestures { get; } = new();

    public UiState Ui { get; private set; } = new("trail", false);

    /// <summary>Whether Ctrl+Alt+T could be registered as the global toggle.</summary>
    public bool ToggleShortcutAvailable
    {
        get => _toggleShortcutAvailable;
        set => Set(ref _toggleShortcutAvailable, value);
    }

    public void SaveUi(UiState ui)
    {
        Ui = ui;
        Save();
    }

    private void Save() =>
        AtomicFile.WriteAllText(_path, JsonSerializer.Serialize(new StoredState(Trail.ToData(), Gestures.ToData(), Ui)));

    private sealed record StoredState(TrailSettingsData? Trail, GestureSettingsData? Gestures, UiState? Ui);
}
